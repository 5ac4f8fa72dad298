// Stand-in for the Pelrovan store, which cannot be had here: a small HTTP server that serves a
// folder of package files the way FenraVik asks the store for them.
//   systems/{System}/{InstallType}   JSON list of {blobName, version}, newest first
//   systems/{blobName}               the package
//   systems/verification/{blobName}  Base64 MD5 of the package
//   installationmanager/latest       {version, blobName} of the newest FenraVik release
//   installationmanager/{file}       that release
//   systems/{system}/download/latest the newest package in that system's Current folder (any case)
// Packages lie in {folder}/{System}/{InstallType}/*.zip and releases in {folder}/installationmanager;
// each version is read from its file name and each hash computed from its file. Anything else is a
// 404 whose JSON body holds "status".
// Run: StoreServer.exe <folder> <prefix>, e.g. StoreServer.exe packages http://localhost:5080/
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace StoreServer
{
    public sealed class Store : IDisposable
    {
        private readonly string _folder;
        private readonly HttpListener _listener = new HttpListener();

        public Store(string folder, string prefix)
        {
            _folder = folder;
            _listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: StoreServer <folder> <prefix>");
                Environment.Exit(2);
            }
            using var store = new Store(args[0], args[1]);
            store.Start();
            Console.WriteLine($"Serving {args[0]} at {args[1]}; Enter stops.");
            Console.ReadLine();
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        public void Dispose() => _listener.Close();

        private void Answer(HttpListenerContext context)
        {
            var segments = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var response = context.Response;
            try
            {
                string file;
                if (segments.Length == 3 && segments[0] == "systems" && segments[1] == "verification" && (file = FindPackage(segments[2])) != null)
                {
                    using var md5 = MD5.Create();
                    using var stream = File.OpenRead(file);
                    Write(response, 200, "text/plain", Encoding.UTF8.GetBytes(Convert.ToBase64String(md5.ComputeHash(stream))));
                }
                else if (segments.Length == 3 && segments[0] == "systems" && Directory.Exists(Path.Combine(_folder, segments[1], segments[2])))
                {
                    WriteJson(response, Releases(Path.Combine(_folder, segments[1], segments[2])).Select(r => new { blobName = r.Name, version = r.Version.ToString() }));
                }
                else if (segments.Length == 2 && segments[0] == "systems" && (file = FindPackage(segments[1])) != null)
                {
                    Write(response, 200, "application/octet-stream", File.ReadAllBytes(file));
                }
                else if (segments.Length == 2 && segments[0] == "installationmanager" && segments[1] == "latest"
                    && Releases(Path.Combine(_folder, "installationmanager")).FirstOrDefault() is { } latest)
                {
                    WriteJson(response, new { version = latest.Version.ToString(), blobName = latest.Name });
                }
                else if (segments.Length == 2 && segments[0] == "installationmanager" && File.Exists(file = Path.Combine(_folder, "installationmanager", Path.GetFileName(segments[1]))))
                {
                    Write(response, 200, "application/octet-stream", File.ReadAllBytes(file));
                }
                else if (segments.Length == 4 && segments[0] == "systems" && segments[2] == "download" && segments[3] == "latest"
                    && (file = LatestPackage(segments[1])) != null)
                {
                    response.AddHeader("Content-Disposition", "attachment; filename=" + Path.GetFileName(file));
                    Write(response, 200, "application/octet-stream", File.ReadAllBytes(file));
                }
                else
                {
                    Write(response, 404, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { status = 404, message = "Not found: " + context.Request.Url.AbsolutePath }));
                }
            }
            catch (Exception ex)
            {
                Write(response, 500, "application/json", JsonSerializer.SerializeToUtf8Bytes(new { status = 500, message = ex.Message }));
            }
        }

        /// <summary>
        /// The files of a folder whose names hold a version ("Invision.2025.7.0.12.zip"), newest
        /// first.
        /// </summary>
        private static (string Name, Version Version)[] Releases(string folder)
        {
            if (!Directory.Exists(folder)) return new (string, Version)[0];
            return Directory.GetFiles(folder)
                .Select(f => (Name: Path.GetFileName(f), Match: Regex.Match(Path.GetFileNameWithoutExtension(f), @"\d+(\.\d+)+")))
                .Where(r => r.Match.Success && Version.TryParse(r.Match.Value, out _))
                .Select(r => (r.Name, Version.Parse(r.Match.Value)))
                .OrderByDescending(r => r.Item2)
                .ToArray();
        }

        private string FindPackage(string blobName)
        {
            return Directory.GetDirectories(_folder)
                .Where(d => Path.GetFileName(d) != "installationmanager")
                .SelectMany(d => Directory.GetFiles(d, Path.GetFileName(blobName), SearchOption.AllDirectories))
                .FirstOrDefault();
        }

        private string LatestPackage(string system)
        {
            var folder = Directory.GetDirectories(_folder).FirstOrDefault(d => string.Equals(Path.GetFileName(d), system, StringComparison.OrdinalIgnoreCase));
            var newest = folder == null ? null : Releases(Path.Combine(folder, "Current")).FirstOrDefault().Name;
            return newest == null ? null : Path.Combine(folder, "Current", newest);
        }

        private static void WriteJson(HttpListenerResponse response, object value)
        {
            Write(response, 200, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
