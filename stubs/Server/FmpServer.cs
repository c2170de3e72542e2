// Replacement for the FMP server (SoapCore at /service.svc) and for the map servers of Layers.xml: a plain WMS/tile stand-in, 127.0.0.1 only.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceReference1;
using SkiaSharp;
using SoapCore;

namespace Server
{
    public static class FmpServer
    {
        // Settings: Urls (only its scheme and port are used, the server listens on 127.0.0.1), Fmp:Data (data
        // folder, default the Data folder beside the program), Fmp:User, Fmp:Password, Fmp:Certificate (the
        // PFX file an https server answers with).
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            IConfiguration c = builder.Configuration;
            string data = string.IsNullOrEmpty(c["Fmp:Data"]) ? Path.Combine(AppContext.BaseDirectory, "Data") : Path.GetFullPath(c["Fmp:Data"]);
            Directory.CreateDirectory(data);
            foreach (string name in new[] { "Config.xml", "Layers.xml" })
                if (!File.Exists(Path.Combine(data, name))) File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", name), Path.Combine(data, name));
            string user = c["Fmp:User"], password = c["Fmp:Password"];
            Uri url = new Uri(c["Urls"].Split(';')[0]);
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, url.Port, o => { if (url.Scheme == "https") o.UseHttps(c["Fmp:Certificate"]); });
                k.Limits.MaxRequestBodySize = null;
            });
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddSoapCore();
            builder.Services.AddSingleton<IService>(sp => new FmpService(data, user, password, sp.GetRequiredService<IHttpContextAccessor>()));

            WebApplication app = builder.Build();
            ((IEndpointRouteBuilder)app).UseSoapEndpoint<IService>("/service.svc", new SoapEncoderOptions(), SoapSerializer.DataContractSerializer);
            app.MapGet("/wms", (HttpRequest r) => Wms(r));
            app.MapGet("/geschuetzt/wms", (HttpRequest r) => r.Headers.Authorization == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password))
                ? Wms(r) : Results.Text("Anmeldung erforderlich", statusCode: 401));
            // Every tile is the same 256 by 256 image of the layer colour; z, x and y are ignored,
            // unlike a tile server.
            app.MapGet("/tiles/{name}/{z:int}/{x:int}/{y:int}.png", (string name, int z, int x, int y) => Results.File(Bild(256, 256, name), "image/png"));
            return app;
        }

        public static WebApplication Start(string url, string dataDir, string user, string password, string certificate = "")
        {
            WebApplication app = Build(new[] { "--Urls", url, "--Fmp:Data", dataDir, "--Fmp:User", user, "--Fmp:Password", password, "--Fmp:Certificate", certificate });
            app.Start();
            return app;
        }

        static IResult Wms(HttpRequest r)
        {
            int Zahl(string key) => int.TryParse(r.Query[key], out int n) ? n : 256;
            // Only these three requests are answered; GetCapabilities, which every WMS must serve,
            // gets a 400 here.
            switch (((string)r.Query["REQUEST"])?.ToUpperInvariant())
            {
                case "GETMAP":
                    // FORMAT, BBOX, CRS and STYLES are ignored: the answer is always a PNG of the
                    // layer colour.
                    return Results.File(Bild(Zahl("WIDTH"), Zahl("HEIGHT"), r.Query["LAYERS"]), "image/png");
                case "GETLEGENDGRAPHIC":
                    return Results.File(Bild(20, 20, r.Query["LAYER"]), "image/png");
                case "GETFEATUREINFO":
                    // BBOX is minx,miny,maxx,maxy; with WMS 1.3.0 and EPSG:4326 the axes are lat,lon, else lon,lat (CRS:84).
                    double[] b = ((string)r.Query["BBOX"]).Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    double x = b[0] + (b[2] - b[0]) * Zahl("I") / Zahl("WIDTH"), y = b[3] - (b[3] - b[1]) * Zahl("J") / Zahl("HEIGHT");
                    if (r.Query["VERSION"] == "1.3.0" && r.Query["CRS"] == "EPSG:4326") (x, y) = (y, x);
                    return Results.Content(string.Format(CultureInfo.InvariantCulture, "<html><body><h3>{0}</h3><p>Lon {1:F5}, Lat {2:F5}</p></body></html>",
                        WebUtility.HtmlEncode((string)r.Query["QUERY_LAYERS"]), x, y), "text/html");
            }
            return Results.BadRequest("REQUEST unbekannt");
        }

        // A plain image: the layer's own colour (from its name), transparent inside, with a border.
        static byte[] Bild(int width, int height, string layer)
        {
            int h = (layer ?? "").Aggregate(17, (a, ch) => a * 31 + ch) & 0xFFFFFF;
            SKColor farbe = new SKColor((byte)(h >> 16), (byte)(h >> 8), (byte)h);
            using SKBitmap bmp = new SKBitmap(width, height);
            using SKCanvas canvas = new SKCanvas(bmp);
            canvas.Clear(farbe.WithAlpha(80));
            using SKPaint rand = new SKPaint { Color = farbe, Style = SKPaintStyle.Stroke, StrokeWidth = 2 };
            canvas.DrawRect(1, 1, width - 2, height - 2, rand);
            return bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        }
    }
}
