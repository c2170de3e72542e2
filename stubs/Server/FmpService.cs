// Replacement for the FMP server's service: the IService calls of the app, answered from the files of the data folder.
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using Microsoft.AspNetCore.Http;
using ServiceReference1;

namespace Server
{
    public class FmpService : IService
    {
        static readonly object sperre = new object();
        readonly string data, benutzer, passwort;
        readonly IHttpContextAccessor http;

        public FmpService(string data, string benutzer, string passwort, IHttpContextAccessor http)
        {
            this.data = data; this.benutzer = benutzer; this.passwort = passwort; this.http = http;
        }

        static string Fehler(string text) => $"<LOG_SERVICE><ERROR><TEXT>{SecurityElement.Escape(text)}</TEXT></ERROR></LOG_SERVICE>";

        bool Angemeldet(string user, string password) => user == benutzer && password == passwort;

        string Datei(string name) => Path.Combine(data, name);

        public string getFMPConfig(string user, string password, string version)
        {
            return Angemeldet(user, password) ? File.ReadAllText(Datei("Config.xml")) : Fehler("Benutzer oder Passwort falsch");
        }

        // {server} becomes this server's address as the app calls it, {user}/{password} the caller's own login.
        public string getFMPLayers(string user, string password, string version)
        {
            if (!Angemeldet(user, password)) return Fehler("Benutzer oder Passwort falsch");
            HttpRequest r = http.HttpContext.Request;
            return File.ReadAllText(Datei("Layers.xml")).Replace("{server}", $"{r.Scheme}://{r.Host}")
                .Replace("{user}", SecurityElement.Escape(user)).Replace("{password}", SecurityElement.Escape(password));
        }

        public string getFMP(string user, string password, string version)
        {
            if (!Angemeldet(user, password)) return Fehler("Benutzer oder Passwort falsch");
            lock (sperre) return Laden().OuterXml;
        }

        // Stores each posted WFP/MASSNAHME/<category>/DS in place of the one with its GUID; gives new records,
        // rows and geometries an ID; a record, row or geometry marked DATUM_GELOESCHT is removed.
        public string postFMP(string user, string password, string version, string xml)
        {
            if (!Angemeldet(user, password)) return Fehler("Benutzer oder Passwort falsch");
            XmlDocument post = new XmlDocument(), config = new XmlDocument();
            try { post.LoadXml(xml); }
            catch (XmlException e) { return Fehler("Ungültiges XML: " + e.Message); }
            config.LoadXml(File.ReadAllText(Datei("Config.xml")));
            lock (sperre)
            {
                XmlDocument ablage = Laden();
                int id = ablage.SelectNodes("//ID").Cast<XmlNode>().Select(n => int.TryParse(n.InnerText, out int i) ? i : 0).DefaultIfEmpty(0).Max();
                foreach (XmlNode kategorie in post.SelectNodes("WFP/MASSNAHME/*"))
                {
                    if (config.SelectSingleNode("WFP/CONFIG/" + kategorie.Name + "/NAME") == null) return Fehler("Unbekannte Kategorie " + kategorie.Name);
                    XmlNode ziel = ablage.SelectSingleNode("WFP/MASSNAHME/" + kategorie.Name) ?? ablage.SelectSingleNode("WFP/MASSNAHME").AppendChild(ablage.CreateElement(kategorie.Name));
                    foreach (XmlNode ds in kategorie.SelectNodes("DS"))
                    {
                        string guid = ds.SelectSingleNode("GUID")?.InnerText;
                        if (string.IsNullOrEmpty(guid)) return Fehler("Datensatz ohne GUID");
                        foreach (XmlNode alt in ziel.SelectNodes("DS").Cast<XmlNode>().Where(a => a.SelectSingleNode("GUID")?.InnerText == guid).ToList())
                            ziel.RemoveChild(alt);
                        XmlNode neu = ablage.ImportNode(ds, true);
                        if (neu.SelectSingleNode("KOPF/DATUM_GELOESCHT[. != '']") != null) continue;
                        foreach (XmlNode weg in neu.SelectNodes("*/DS_TABLE[DATUM_GELOESCHT != ''] | EINSATZFLAECHE_GEO/DS_GEO[DATUM_GELOESCHT != '']").Cast<XmlNode>().ToList())
                            weg.ParentNode.RemoveChild(weg);
                        foreach (XmlNode teil in neu.SelectNodes("KOPF | */DS_TABLE | EINSATZFLAECHE_GEO/DS_GEO"))
                            if (teil.SelectSingleNode("ID") == null) teil.AppendChild(ablage.CreateElement("ID")).InnerText = (++id).ToString();
                        ziel.AppendChild(neu);
                    }
                }
                ablage.Save(Datei("Massnahmen.xml"));
            }
            return "";
        }

        XmlDocument Laden()
        {
            XmlDocument ablage = new XmlDocument();
            if (File.Exists(Datei("Massnahmen.xml"))) ablage.Load(Datei("Massnahmen.xml"));
            else ablage.LoadXml("<WFP><MASSNAHME /></WFP>");
            return ablage;
        }
    }
}
