/*
 * Runs one copy of the service under mono-service for the whole "service" test collection and
 * gives tests a way to talk to it. The constructor first creates a self-signed certificate and
 * imports it into the machine store. It then writes the service's configuration into a fresh run
 * folder and starts the process. It waits until both ports accept connections, and finally
 * installs and enables the contacts adapter. Send is the HTTP helper the tests use, and Start,
 * NewRun, FreePort, Connects and Stop are static so tests can run extra service processes the same
 * way. Dispose undoes the setup in reverse: it stops the process, removes the certificate and its
 * key files, and deletes the run folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// xUnit builds one ServiceFixture for every test class marked with this collection name,
    /// shares it between them, and disposes it after the last test; tests in one collection do not
    /// run in parallel.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// A run folder like the one the README starts the service from ("Sage SData" beside the
    /// working folder, with its own .exe.config), a self-signed certificate in LocalMachine\My,
    /// and the service started under mono-service on free loopback ports.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the run folder exists before Tool
        /// starts makecert and certmgr in it.
        /// </summary>
        public readonly string Run = NewRun();
        /// <summary>
        /// A fresh GUID in the subject means the lookup setting and the removal in Dispose match
        /// only the certificate made for this fixture.
        /// </summary>
        public readonly string Subject = "CN=Service.Tests " + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Each call binds a loopback listener to port 0 and keeps the port the system assigned, so
        /// the HTTP and HTTPS ports are both chosen at run time.
        /// </summary>
        public readonly int Port = FreePort(), SSLPort = FreePort();
        /// <summary>
        /// Other tests copy this dictionary, for example to start extra processes or to locate the
        /// settings folder on disk.
        /// </summary>
        public readonly Dictionary<string, string> Settings;
        private readonly Process _oService;
        /// <summary>
        /// Key files that certmgr added to the shared mono keypairs folder; only these are deleted
        /// in Dispose.
        /// </summary>
        private readonly string[] _oKeys;

        /// <summary>
        /// Collects the service's stderr lines; Start appends to it under a lock from the reader
        /// thread.
        /// </summary>
        private readonly StringBuilder _oErrors = new StringBuilder();

        public ServiceFixture()
        {
            // Writes a PKCS#12 file and a .cer file into the run folder, which is Tool's working
            // directory.
            Tool("makecert", "-r -n \"" + Subject + "\" -p12 cert.pfx sdata cert.cer");
            string keys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".mono", "keypairs");
            // Snapshot of the keypairs folder taken before the import, so the set difference after
            // certmgr gives only the files the import created.
            string[] before = Directory.Exists(keys) ? Directory.GetFiles(keys) : new string[0];
            Tool("certmgr", "-add -c -m -p sdata My cert.pfx");
            _oKeys = Directory.GetFiles(keys).Except(before).ToArray();
            Settings = new Dictionary<string, string>
            {
                { "Port", Port.ToString() }, { "SSLPort", SSLPort.ToString() }, { "EnableSSLPort", "True" },
                { "CertificateLookupType", "Subject" }, { "CertificateLookupValue", Subject },
                { "SettingsFolder", Path.Combine(Run, "settings") }, { "EnableBasicAuthentication", "False" },
            };
            // Started only after Settings holds the certificate subject, so the service can find
            // that certificate in LocalMachine\My.
            _oService = Start(Run, Settings, _oErrors);
            // Polls both ports every 100 ms until each accepts a TCP connection; the loop fails
            // once the process has exited or after about 300 polls, and the failure message
            // includes the captured stderr.
            for (int i = 0; !Connects(Port) || !Connects(SSLPort); i++)
            {
                Assert.False(_oService.HasExited || i > 300, "The service did not start: " + _oErrors);
                Thread.Sleep(100);
            }
            // The example adapter that asks for credentials, installed through $system/adapters and enabled through the registry.
            Assert.Equal(HttpStatusCode.Created, Send("POST", "$system/adapters", AdapterXml(typeof(Examples.Adapters.Contacts.ContactsAdapter)), out _));
            // A non-null empty body still goes through the body branch of Send, so the PUT sends a
            // zero-length body with a content type.
            Assert.Equal(HttpStatusCode.OK, Send("PUT", "$system/registry/endpoints/$service/enable", "", out _));
        }

        /// <summary>A new run folder: the service's files in its "Sage SData" folder.</summary>
        public static string NewRun()
        {
            // A GUID-named folder under the temp path, so parallel or repeated runs never share
            // files or settings.
            string run = Path.Combine(Path.GetTempPath(), "Service.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(run, "Sage SData"));
            // Copies the service files found in the test output folder, matched by name prefix,
            // into the subfolder the service runs from.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Sage*"))
                File.Copy(file, Path.Combine(run, "Sage SData", Path.GetFileName(file)));
            return run;
        }

        /// <summary>
        /// Writes the service's configuration file in the run folder with these settings, in the
        /// Syndication section and in 012's own (each reads the names it knows), and runs it there.
        /// </summary>
        public static Process Start(string run, Dictionary<string, string> settings, StringBuilder errors)
        {
            // Both sections get the full list of settings.
            string[] sections = { "Sage.Common.Syndication.Properties.Settings", "Sage.SData.Service.Properties.Settings" };
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><configSections><sectionGroup name=\"applicationSettings\" type=\"System.Configuration.ApplicationSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\">");
            foreach (string section in sections)
                xml.AppendFormat("<section name=\"{0}\" type=\"System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\" />", section);
            xml.Append("</sectionGroup></configSections><applicationSettings>");
            foreach (string section in sections)
            {
                xml.Append("<" + section + ">");
                foreach (var setting in settings)
                    xml.AppendFormat("<setting name=\"{0}\" serializeAs=\"String\"><value>{1}</value></setting>", setting.Key, setting.Value);
                xml.Append("</" + section + ">");
            }
            // The finished document replaces any earlier configuration in this run folder, so
            // Start can be called again on the same folder with new settings.
            File.WriteAllText(Path.Combine(run, "Sage SData", "Sage.SData.Service.exe.config"), xml.Append("</applicationSettings></configuration>").ToString());

            // mono-service.exe is looked up in the folder that holds the runtime's core library.
            string host = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "mono-service.exe");
            // The lock file path and the executable path are relative to WorkingDirectory, which
            // is the run folder.
            var start = new ProcessStartInfo("mono", "\"" + host + "\" \"-l:Sage SData/Sage.SData.Service.lock\" \"Sage SData/Sage.SData.Service.exe\"")
            {
                WorkingDirectory = run, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all lets mono resolve paths without regard to case or separator style.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Sends Trace output to stderr, where the ErrorDataReceived handler adds it to errors
            // for the start checks to read.
            start.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Error";
            Process process = Process.Start(start);
            // The lock is needed because these events are raised on a background thread while the
            // caller may read the builder.
            process.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            // stdout is drained and discarded so a full pipe cannot block the child process.
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Returns the status code instead of throwing on HTTP errors. The response string holds
        /// the Content-Type header, a newline, the WWW-Authenticate header, a newline, and then the
        /// body, so tests can check all three in one string.
        /// </summary>
        public HttpStatusCode Send(string verb, string url, string body, out string response, string contentType = "application/xml", Action<HttpWebRequest> setup = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url.StartsWith("http") ? url : "http://localhost:" + Port + "/sdata/" + url);
            request.Method = verb;
            // Any server certificate is accepted, which the self-signed certificate requires.
            request.ServerCertificateValidationCallback = delegate { return true; };
            // setup runs before the request stream is opened, because headers such as Accept or
            // Credentials cannot be changed after that.
            if (setup != null)
                setup(request);
            // When body is null, no content type and no body are sent; an empty string still sends
            // the content type.
            if (body != null)
            {
                request.ContentType = contentType;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse answer;
            try { answer = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { answer = (HttpWebResponse)e.Response; }
            using (answer)
            using (var reader = new StreamReader(answer.GetResponseStream()))
            {
                response = answer.Headers[HttpResponseHeader.ContentType] + "\n" + answer.Headers[HttpResponseHeader.WwwAuthenticate] + "\n" + reader.ReadToEnd();
                return answer.StatusCode;
            }
        }

        public static string AdapterXml(Type type, string assembly = null)
        {
            // The assembly name defaults to the short name, but the uninstall test passes the full
            // display name instead.
            return "<adapter xmlns=\"http://schemas.sage.com/sage.integration/2008\"><assembly>" + (assembly ?? type.Assembly.GetName().Name)
                + "</assembly><type>" + type.FullName + "</type><path>" + type.Assembly.Location + "</path></adapter>";
        }

        private void Tool(string name, string arguments)
        {
            var start = new ProcessStartInfo(name, arguments) { WorkingDirectory = Run, UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                // stdout is read to the end before WaitForExit so that a tool writing a lot of
                // output cannot block on a full pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public static int FreePort()
        {
            // Port 0 asks the system for any free port; stopping the listener releases the port
            // for the service to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool Connects(int port)
        {
            // A successful connect is closed at once by the using block; a refused connection
            // surfaces as SocketException and gives false.
            try { using (new TcpClient("localhost", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>Sends SIGTERM, as the README's stop does (OnStop runs), and waits for the exit.</summary>
        public static void Stop(Process service)
        {
            // An already exited process is left alone; otherwise the wait is capped at 10 seconds.
            if (!service.HasExited)
            {
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                service.WaitForExit(10000);
            }
        }

        /// <summary>Stops the service as the README does (SIGTERM runs OnStop) and removes the certificate.</summary>
        public void Dispose()
        {
            // The service is stopped first, so the certificate, key files and run folder are
            // removed only after it has exited or the 10-second wait has run out.
            Stop(_oService);
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // The search matches the exact subject distinguished name, and false includes
            // certificates that are not valid.
            foreach (X509Certificate2 certificate in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, Subject, false))
                store.Remove(certificate);
            store.Close();
            foreach (string key in _oKeys)
                File.Delete(key);
            // Recursive delete also removes the settings folder the service wrote inside the run
            // folder.
            Directory.Delete(Run, true);
        }
    }
}
