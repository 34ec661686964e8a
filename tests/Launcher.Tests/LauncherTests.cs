/*
 * Runs the built launcher as a separate dotnet process against a local HttpListener that serves
 * three fixed bytes with a settable ETag, then checks its printed commands and the files it
 * leaves. The listener's background loop counts GET requests, so tests can tell whether the
 * launcher downloaded again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Launcher.Tests
{
	public class LauncherTests
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly string temp = Directory.CreateTempSubdirectory().FullName;
		private readonly string target;
		private readonly string url = "http://127.0.0.1:" + Random.Shared.Next(20000, 60000) + "/";
		private string eTag = "\"1a2b:0\"";
		private int gets;

		public LauncherTests()
		{
			listener.Prefixes.Add(url);
			listener.Start();
			// The listener is registered for the bare root prefix, and the launcher is given the
			// file path under it.
			url += "app.xap";
			target = Path.Combine(temp, "127.0.0.1_app.xap");
			Task.Run(() =>
			{
				while (true)
				{
					HttpListenerContext context = listener.GetContext();
					if (eTag != null)
						context.Response.Headers["ETag"] = eTag;
					gets += context.Request.HttpMethod == "GET" ? 1 : 0;
					context.Response.Close(new byte[] { 1, 2, 3 }, false);
				}
			});
		}

		private string Launch()
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet", new string[] { Path.Combine(AppContext.BaseDirectory, "Launcher.dll"), url });
			info.WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs");
			// On Unix, the launcher's temp path follows TMPDIR, so the downloaded copy lands in
			// this test's folder.
			info.Environment["TMPDIR"] = temp;
			info.RedirectStandardOutput = true;
			using (Process process = Process.Start(info))
			{
				return process.StandardOutput.ReadToEnd();
			}
		}

		[Fact]
		public void FirstLaunchDownloadsUninstallsAndEmulates()
		{
			string output = Launch();
			string origin = " /origin:" + url + "?mode=msiinstalled\n";
			Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));
			// The served ETag "1a2b:0" is expected to be stored without quotes and with its colon
			// turned into an underscore.
			Assert.Equal("1a2b_0", File.ReadAllText(target + ":etag"));
			Assert.Contains("sllauncher /uninstall" + origin, output);
			Assert.Contains("sllauncher /emulate:" + target + " /overwrite" + origin, output);
		}

		[Fact]
		public void CopyIsDownloadedAgainOnlyWhenItsETagDiffers()
		{
			Launch();
			string output = Launch();
			Assert.Equal(1, gets);
			Assert.DoesNotContain("/uninstall", output);
			Assert.Contains("/emulate:", output);
			eTag = "\"1a2b:1\"";
			Launch();
			Assert.Equal(2, gets);
			// With no stored ETag, the launcher must fetch again.
			File.Delete(target + ":etag");
			Launch();
			Assert.Equal(3, gets);
			// The server now sends no ETag, yet the launcher still emulates.
			eTag = null;
			Assert.Contains("/emulate:", Launch());
		}
	}
}
