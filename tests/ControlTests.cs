using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using VPNControl;
using Xunit;

namespace VPNControl.Tests
{
	/// <summary>
	/// Derives from MarshalByRefObject so the daemon calls LogEvent back through remoting rather
	/// than on a copy; Got is locked because those calls arrive on another thread while the test
	/// polls.
	/// </summary>
	public class Lines : MarshalByRefObject, ILogger
	{
		public List<string> Got=new List<string>();

		public void LogEvent(string line)
		{
			lock(Got)
			{
				Got.Add(line);
			}
		}
	}

	/*
	 * Drives the daemon as the client does: its own process, over remoting
	 */
	public class ControlTests : IDisposable
	{
		static ControlTests()
		{
			// Port 0 lets the system pick a free port, giving the daemon a channel to call Lines
			// back on; the static constructor registers it once per AppDomain.
			ChannelServices.RegisterChannel(new TcpChannel(0), false);
		}

		Process daemon;
		Control control;
		static string bin=AppDomain.CurrentDomain.BaseDirectory;
		string dir=Path.Combine(bin, Guid.NewGuid().ToString());

		public ControlTests()
		{
			Directory.CreateDirectory(dir);
			ProcessStartInfo psi=new ProcessStartInfo("mono", Path.Combine(bin, "VPNControl.exe"));
			psi.UseShellExecute=false;
			// Four levels up from the build output, so commands the daemon runs by name are looked
			// up there first.
			psi.EnvironmentVariables["PATH"]=Path.GetFullPath(Path.Combine(bin, "../../../../stubs"))+":"+psi.EnvironmentVariables["PATH"];
			daemon=Process.Start(psi);
			control=(Control)Activator.GetObject(typeof(Control), "tcp://localhost:761/Control");
			// The daemon takes time to start listening, so a RemotingException counts as not ready
			// yet.
			WaitFor(delegate {
				try
				{
					return control.CheckConnection()==1;
				}
				catch(System.Runtime.Remoting.RemotingException)
				{
					return false;
				}
			});
		}

		public void Dispose()
		{
			// StopDaemonEndsTheDaemon may already have ended it, and a remoting call to a dead
			// process would throw.
			if(!daemon.HasExited)
			{
				control.StopDaemon();
				daemon.WaitForExit();
			}
			Directory.Delete(dir, true);
		}

		static void WaitFor(Func<bool> done)
		{
			for(int i=0; !done(); i++)
			{
				// 100 tries at 100 ms each give about ten seconds before the test fails.
				Assert.True(i<100);
				Thread.Sleep(100);
			}
		}

		string Script(string body)
		{
			string path=Path.Combine(dir, "app/mac/openvpn");
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// exec sleep 30 keeps the fake openvpn alive after its output, so Running stays true
			// until stopped; chmod makes the file executable.
			File.WriteAllText(path, "#!/bin/sh\n"+body+"\nexec sleep 30\n");
			Process.Start("chmod", "+x "+path).WaitForExit();
			return path;
		}

		[Fact]
		public void StopDaemonEndsTheDaemon()
		{
			Assert.Equal(1, control.CheckConnection());
			foreach(NetworkInterface face in NetworkInterface.GetAllNetworkInterfaces())
			{
				foreach(UnicastIPAddressInformation address in face.GetIPProperties().UnicastAddresses)
				{
					// Every non-loopback IPv4 address must refuse port 761, so the control port is
					// reachable only through loopback.
					if(address.Address.AddressFamily==AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
					{
						Assert.Throws<SocketException>(delegate {
							new TcpClient().Connect(address.Address, 761);
						});
					}
				}
			}
			control.StopDaemon();
			Assert.True(daemon.WaitForExit(10000));
		}

		[Fact]
		public void StartRefusesOtherPrograms()
		{
			Assert.Throws<UnauthorizedAccessException>(delegate {
				control.Start("/bin/ls", "", "/");
			});
			Assert.Throws<UnauthorizedAccessException>(delegate {
				// A sibling of the binary directory whose name only adds x must be refused too.
				control.Start(Path.GetDirectoryName(bin)+"x/app/mac/openvpn", "", "/");
			});
		}

		[Fact]
		public void StartRunsAndStopEnds()
		{
			string script=Script("echo one; echo two");
			Assert.True(control.Start(script, "", dir));
			Assert.True(control.Running);
			WaitFor(delegate {
				return control.StdOut=="one\ntwo\n";
			});
			// Starting again while running returns true, and StdOut is expected to hold the new
			// run's output alone, not appended to the old.
			Assert.True(control.Start(script, "", dir));
			WaitFor(delegate {
				return control.StdOut=="one\ntwo\n";
			});
			Assert.True(control.Running);
			control.Stop();
			Assert.False(control.Running);
			// A missing program under the scratch directory gives false rather than an exception.
			Assert.False(control.Start(Path.Combine(dir, "none/app/mac/openvpn"), "", dir));
		}

		[Fact]
		public void LoggerGetsEachLine()
		{
			Lines lines=new Lines();
			control.Logger=lines;
			control.Start(Script("echo one; echo two"), "", dir);
			WaitFor(delegate {
				lock(lines.Got)
				{
					return lines.Got.Count==2;
				}
			});
			Assert.Equal(new string[] { "one", "two" }, lines.Got.ToArray());
		}

		[Fact]
		public void ManagementDisconnectEndsOpenVPN()
		{
			// The >management-disconnect line is expected to end the process despite the sleep and
			// to be left out of StdOut.
			Assert.True(control.Start(Script("echo one; echo '>management-disconnect'"), "", dir));
			WaitFor(delegate {
				return !control.Running;
			});
			Assert.Equal("one\n", control.StdOut);
		}

		[Fact]
		public void InstallKExtLoadsAFolder()
		{
			// The space in the folder name checks that the whole path comes back intact in the
			// reply.
			string kext=Path.Combine(dir, "tun kext");
			Directory.CreateDirectory(kext);
			Assert.Equal(kext+" loaded\n", control.InstallKExt(kext));
		}
	}
}
