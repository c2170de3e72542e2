/*
 * Lists the backup XML files in the backup directory, newest first, and acts on the one the user
 * taps according to the mode passed to the constructor. In mode 1 the tapped file is restored
 * after confirmation, and when the AutoBackup setting is on the current data is saved first under
 * the REST prefix. In mode 2 the file is gzip-compressed next to the original and uploaded over
 * FTPS into a folder named after the current user, with progress and errors shown through dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using System.IO.Compression;
using FluentFTP;
using Acr.UserDialogs;

namespace GISApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RestorePage : ContentPage
    {
        /// <summary>
        /// Mode chosen by the caller: 1 restores the tapped backup and 2 uploads it. Any other
        /// value makes a tap do nothing.
        /// </summary>
        int iTyp;

        public RestorePage(int typ)
        {
            InitializeComponent();
            Title = "Daten rücksichern";
            this.iTyp = typ;
            List<DatabaseItem> list = DependencyService.Get<IInterfaceMethods>().GetFiles(App.backup_dir, "*.xml");
            // Sorting by DateTime in descending order puts the most recent backup at the top of
            // the list.
            listviewDb.ItemsSource = list.OrderByDescending(x => x.DateTime);


        }

        async void lvList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (iTyp == 1)
            {
                if(await UserDialogs.Instance.ConfirmAsync("Datenrücksicherung durchführen?", null, "Ok", "Abbrechen"))
                {
                    if ((bool)Application.Current.Properties["AutoBackup"])
                    {
                        // A safety copy of the current data is taken under the REST prefix before
                        // Restore replaces it.
                        App.ClearFiles("REST");
                        App.Backup("REST");
                    }
                    App.Restore(((DatabaseItem)e.Item).FILENAME);
                    // This mode leaves by showing the main page rather than popping the navigation
                    // stack.
                    App.ShowMainPage();
                }
            }
            if (iTyp == 2)
            {
                if (await UserDialogs.Instance.ConfirmAsync("Datensicherung auf FTP hochladen?", null, "Ok", "Abbrechen"))
                {
                    try
                    {
                        UserDialogs.Instance.ShowLoading();
                        string completefilename = DependencyService.Get<IInterfaceMethods>().GetExportPath(App.backup_dir,
                            ((DatabaseItem)e.Item).FILENAME
                        );

                        string zipfullname = DependencyService.Get<IInterfaceMethods>().GetExportPath(App.backup_dir,
                            ((DatabaseItem)e.Item).FILENAME + ".gzip"
                        );
                        string zipname = ((DatabaseItem)e.Item).FILENAME + ".gzip";

                        // The whole backup is read into memory and written to the gzip stream in
                        // one call. The archive path is the original path with .gzip appended, and
                        // File.Create replaces an earlier archive of the same file.
                        FileStream sourceFile = File.OpenRead(completefilename);
                        byte[] buffer = new byte[sourceFile.Length];
                        sourceFile.Read(buffer, 0, buffer.Length);
                        sourceFile.Close();
                        using (FileStream fs = File.Create(zipfullname))
                        {
                            // The GZipStream is disposed before the FileStream, which writes the
                            // complete gzip data to the file before the upload starts.
                            using (GZipStream
                                zipStream = new GZipStream(fs, CompressionMode.Compress))
                            {
                                zipStream.Write(buffer, 0, buffer.Length);
                            }
                        }

                        using var client = new AsyncFtpClient("ftp.backup.example");

                        client.Credentials = new System.Net.NetworkCredential("FTP_USER", "FTP_PASSWORD");
                        // The login and the backup go over TLS (explicit FTPS), and the server's
                        // certificate must be one the device trusts.
                        client.Config.EncryptionMode = FtpEncryptionMode.Explicit;
                        await client.Connect();
                        string user = (string)Xamarin.Forms.Application.Current.Properties["Benutzer"];
                        // Each user gets a subfolder under FMPBackup. The upload overwrites any
                        // remote file with the same name.
                        await client.CreateDirectory("FMPBackup/" + user);
                        await client.UploadFile(zipfullname, "/FMPBackup/" + user + "/" + zipname, FtpRemoteExists.Overwrite);
                        await client.Disconnect();
                        DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", "FTP senden " + ((DatabaseItem)e.Item).FILENAME);
                        UserDialogs.Instance.HideLoading();
                    }
                    catch (Exception ex)
                    {
                        // The loading indicator is hidden on this path too, so it does not stay on
                        // screen after a failure.
                        UserDialogs.Instance.HideLoading();
                        DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", ex.Message);
                        if (ex.InnerException != null)
                        {
                            DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", ex.InnerException.Message);
                        }
                        await UserDialogs.Instance.AlertAsync(ex.Message);
                    }
                    // The page closes after every upload attempt, whether it succeeded or failed,
                    // but stays open when the user cancels.
                    await Navigation.PopAsync(true);
                }
            }
        }
    }
}
