/*
 * Caches the application at the URL in the first argument inside the temp folder and runs it
 * through sllauncher.exe. An ETag from a HEAD request is compared with one kept in the cached
 * file's ":etag" NTFS alternate stream. Only when the file or a match is missing does it uninstall
 * the origin, download again and rewrite the stream. It then emulates the cached file.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using CodeFluent.Runtime.BinaryServices;

namespace Launcher
{
    class Program
    {
        static void Main(string[] args)
        {
            string downloadFile = args[0];
            Uri uri = new Uri(downloadFile);
            downloadFile += (uri.Query == string.Empty ? "?" : "&") + "mode=msiinstalled";
            string target = Path.Combine(Path.GetTempPath(),
"{0}");
            string launcherPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft Silverlight", "sllauncher.exe");
            string eTag = GetEtag(downloadFile);
            // Host "h" with path "/apps/a.xap" gives the file name "h_apps_a.xap".
            target = string.Format(target, uri.Host + uri.LocalPath.Replace("/", "_"));

            bool download = true;

            if (File.Exists(target))
            {
				if (NtfsAlternateStream.Exists(target + ":etag"))
				{

					using (FileStream stream = NtfsAlternateStream.OpenRead(target + ":etag"))
					{
						using (MemoryStream ms = new MemoryStream())
						{
							stream.CopyTo(ms);
							// A null ETag never equals the decoded string, so it forces a
							// download.
							if (eTag == System.Text.Encoding.UTF8.GetString(ms.ToArray()))
							{
								download = false;
							}
						}
					}
				}
            }

            if (download)
            {
				Process.Start(launcherPath, "/uninstall /origin:\"" + downloadFile + "\"").WaitForExit();
				
				using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(downloadFile, target);

					if (NtfsAlternateStream.Exists(target + ":etag"))
						NtfsAlternateStream.Delete(target + ":etag");

					using (FileStream stream = NtfsAlternateStream.OpenWrite(target + ":etag"))
					{
						byte[] data = System.Text.Encoding.UTF8.GetBytes(eTag ?? string.Empty);
						stream.Write(data, 0, data.Length);
					}

				}
            }

            Process.Start(launcherPath, "/emulate:\"" + target + "\" /overwrite /origin:\"" + downloadFile + "\"");
        }

        private static string GetEtag(string downloadFile)
        {
            WebRequest wr = WebRequest.Create(downloadFile);
            wr.Method = "HEAD";
            WebHeaderCollection hdr = wr.GetResponse().Headers;
            // Returns null when the header is absent.
            return hdr["ETag"]?.Replace("\"", string.Empty).Replace(":","_");
        }

    }
}
