// Stand-in for SlideOverKit: the slide menu view and the page contract; the device's renderer sets Show/HideMenuAction.
using System;
using Xamarin.Forms;

namespace SlideOverKit
{
    public enum MenuOrientation { LeftToRight }

    public class SlideMenuView : ContentView
    {
        public bool IsShown { get; set; }
        public bool IsFullScreen { get; set; }
        public MenuOrientation MenuOrientations { get; set; }

        public void HideWithoutAnimations() => IsShown = false;
    }

    public interface IMenuContainerPage
    {
        SlideMenuView SlideMenu { get; set; }
        Action ShowMenuAction { get; set; }
        Action HideMenuAction { get; set; }
    }
}
