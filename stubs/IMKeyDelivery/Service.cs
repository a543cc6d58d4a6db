// Stand-in for the IMKeyDelivery web service (an asmx service answering SOAP 1.1) on 127.0.0.1.
// Usage: IMKeyDelivery.exe <port> <record file> [key folder]. Every call is appended to the record file as one line
// (operation and its arguments, tab-separated) and answered from what was received. An operation is one
// entry in Operations: it gets the request element and returns the content of its Result element.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace IMKeyDelivery
{
    public static class Service
    {
        static readonly XNamespace ns = "http://tempuri.org/", soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly Dictionary<string, Func<XElement, object>> Operations = new Dictionary<string, Func<XElement, object>>
        {
            { "ReportInstallResult", r => "Report received: " + Arg(r, "natCode") + ", system " + Arg(r, "clinSysID") + ", " + Arg(r, "installerVersion") + ", result " + Arg(r, "result") + ", " + Arg(r, "installMessage") },
            { "GetAgreementKey", r => AgreementKey(Arg(r, "practiceCode")) },
        };
        static string record;

        /// <summary>Keys GetAgreementKey serves: KeyFolder/practice code/agreement GUID.asc.</summary>
        public static string KeyFolder;

        static void Main(string[] args)
        {
            if (args.Length > 2) KeyFolder = args[2];
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("IMKeyDelivery stand-in on http://127.0.0.1:" + args[0] + "/IMKeyDelivery/Service.asmx, recording to " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static string Arg(XElement request, string name)
        {
            return (string)request.Element(ns + name);
        }

        // The practice's first key file: its name (the agreement GUID) and content; nothing if none.
        static object AgreementKey(string practiceCode)
        {
            string dir = Path.Combine(KeyFolder ?? "", practiceCode ?? "");
            string key = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.asc").OrderBy(f => f).FirstOrDefault() : null;
            if (key == null) return null;
            return new[] { new XElement(ns + "AgreementGUID", Path.GetFileNameWithoutExtension(key)), new XElement(ns + "PrivateKey", Convert.ToBase64String(File.ReadAllBytes(key))) };
        }

        public static HttpListener Start(int port, string recordFile)
        {
            record = recordFile;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                try { while (true) Answer(listener.GetContext()); }
                catch (HttpListenerException) { }   // the listener was stopped
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext context)
        {
            XElement request = XDocument.Load(context.Request.InputStream).Root.Element(soap + "Body").Elements().First();
            string name = request.Name.LocalName;
            lock (Operations)
                File.AppendAllText(record, name + "\t" + string.Join("\t", request.Elements().Select(a => ((string)a).Replace("\r", "").Replace("\n", "\\n"))) + Environment.NewLine);
            var answer = new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
                new XElement(soap + "Body", new XElement(ns + (name + "Response"), new XElement(ns + (name + "Result"), Operations[name](request))))));
            byte[] body = Encoding.UTF8.GetBytes(answer.ToString(SaveOptions.DisableFormatting));
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
