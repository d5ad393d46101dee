// Stand-in for the maker's SOAP web service (talvovio.asmx at www.pridenix.example), the server
// that the TalvoVio client (005) calls and ErrorLog.SendEmail uploads the error log through. That
// server can't be had here. This one answers the 16 web methods of TalvoVio (SOAP 1.1,
// document/literal): uploads and films are stored in its folder, update and download answers come
// from talvovio.settings beside it, and the licence and sign-in calls are always refused.
// Start: TalvoVioStandIn.exe [port] [folder]; the client reaches it through http_proxy (README).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace TalvoVioStandIn
{
    public class TalvoVioService
    {
        const string Ns = "http://www.pridenix.example";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace T = Ns;

        readonly HttpListener listener = new HttpListener();
        // Held while a call is answered, so Stop lets the answer in hand go out first.
        readonly object answering = new object();
        public readonly string Folder;

        public TalvoVioService(int port, string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            // "*" so that proxy-style requests (Host www.pridenix.example) are taken as well.
            listener.Prefixes.Add("http://*:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8731;
            string folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "TalvoVioStandIn");
            TalvoVioService service = new TalvoVioService(port, folder);
            service.Start();
            Console.WriteLine("TalvoVio stand-in on port " + port + ", storing in " + folder + "; Enter stops it.");
            Console.ReadLine();
            service.Stop();
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            lock (answering)
                listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch
                {
                    return;
                }
                lock (answering)
                    Reply(context);
            }
        }

        void Reply(HttpListenerContext context)
        {
            XElement reply;
            try
            {
                string method = context.Request.Headers["SOAPAction"].Trim('"').Substring(Ns.Length + 1);
                XElement call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Element(T + method);
                reply = new XElement(T + (method + "Response"), Answer(method, call));
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                reply = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", e.Message));
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", reply))).Save(context.Response.OutputStream);
            context.Response.Close();
        }

        // The Result element and one element per out parameter of the method's response.
        IEnumerable<XElement> Answer(string method, XElement call)
        {
            Func<string, string> arg = name => (string)call.Element(T + name);
            XName result = T + (method + "Result");
            switch (method)
            {
                case "SendProgramErrorLogEmail":
                case "SendProgramErrorEmail":
                case "SaveDocument":
                    string path = Path.Combine(Folder, Path.GetFileName(arg("docname")));
                    File.WriteAllBytes(path, Convert.FromBase64String(arg("docbinaryarray") ?? ""));
                    File.WriteAllLines(path + ".txt", call.Elements().Where(e => e.Name.LocalName != "docbinaryarray")
                        .Select(e => e.Name.LocalName + ": " + e.Value));
                    return new[] { new XElement(result, true) };
                case "SaveFilm":
                    string id = (string)call.Element(T + "filmInfo").Element(T + "ProjectID");
                    call.Save(FilmPath(id));
                    return new[] { new XElement(result, id) };
                case "CheckForExistingFilm":
                    string film = FilmPath(arg("projectID"));
                    if (!File.Exists(film))
                        return new XElement[0];
                    return new[] { new XElement(result, XElement.Load(film).Element(T + "filmInfo").Elements()) };
                case "GetLatestVersion":
                    return new[] { new XElement(result, Setting("LatestVersion")) };
                case "GetLatestUnPublicisedVersion":
                    return new[] { new XElement(result, Setting("LatestUnPublicisedVersion")) };
                case "CheckForUpdate":
                    // The newer version for this one, or empty when it is up to date.
                    string latest = Setting(arg("PublicisedOnly") == "true" ? "LatestVersion" : "LatestUnPublicisedVersion");
                    return new[] { new XElement(result, new Version(latest) > new Version(arg("version")) ? latest : "") };
                case "GetDownloadUrl":
                    return new[] { new XElement(result, Setting("DownloadUrl")), new XElement(T + "UpdateMessage", Setting("UpdateMessage")) };
                case "GetSpecificDownloadUrl":
                    return new[] { new XElement(result, string.Format(Setting("SpecificDownloadUrl"), arg("version"), arg("productType"))) };
                case "GetDownloadCount":
                    return new[] { new XElement(result, int.Parse(Setting("DownloadCount"))) };
                case "GetFilmUploadGroupList":
                    DataTable groups = new DataTable("FilmUploadGroups");
                    groups.Columns.Add("GroupName");
                    foreach (string name in Setting("FilmUploadGroups").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        groups.Rows.Add(name);
                    XDocument table = new XDocument();
                    using (var writer = table.CreateWriter())
                        new XmlSerializer(typeof(DataTable), new XmlRootAttribute(result.LocalName) { Namespace = Ns }).Serialize(writer, groups);
                    return new[] { table.Root };
                case "GetActivationCode":
                case "ActivateProduct":
                case "ActivateTrialExtensionCode":
                case "CheckLoginDetails":
                    // Licence and sign-in: always refused, and no code is given out.
                    return new[] { new XElement(result, false) };
            }
            throw new ArgumentException("Unknown web method " + method);
        }

        string FilmPath(string projectID)
        {
            return Path.Combine(Folder, "film-" + new Guid(projectID) + ".xml");
        }

        // A value from talvovio.settings beside this assembly, read at each call.
        static string Setting(string name)
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(TalvoVioService).Assembly.Location), "talvovio.settings");
            string line = File.ReadLines(file).First(l => l.StartsWith(name + "="));
            return line.Substring(name.Length + 1);
        }
    }
}
