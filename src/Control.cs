/*
 * Runs a TCP remoting server on loopback port 761 that offers Control as a single-call service.
 * Each remote call gets a new Control, so the child process, its reader thread and the collected
 * output live in ServerControl's static fields, guarded by ServerControl.Lock. Start launches a
 * permitted executable with redirected streams. A background thread running ControlProc then reads
 * the child's standard output line by line, appends it to StdOutText and raises OnLog. Stop,
 * StopDaemon and a repeated Start abort that thread and kill the child.
 */
using System;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.IO;
using System.Diagnostics;

namespace VPNControl
{
	public interface ILogger
	{
		void LogEvent (string line);
	}
	/*
	 * Command execution, started via remoting
	 */
	public class Control : MarshalByRefObject
	{
		public ILogger Logger;

		public Control() {
			// The handler starts as null so the anonymous method can refer to itself and later
			// remove itself from OnLog.
			ServerControl.LogHandler handler=null;
			handler=delegate (string line) {
				if(Logger!=null)
				{
					try
					{
						Logger.LogEvent(line);
						return;
					}
					catch {}
				}
				// This runs when Logger is null or LogEvent threw, so the handler detaches and
				// this instance gets no further lines.
				ServerControl.OnLog -=handler;
			};
			ServerControl.OnLog +=handler;
		}
		/// <summary>
		/// Directory of the running assembly's first module; Start accepts other executables only
		/// beneath it.
		/// </summary>
		static string AppPath=System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
		/*
		 * Start the required process
		 */
		public bool Start(string FileName, string Arguments, string WorkDir)
		{
			Console.WriteLine("Recieved START request");
			// The bare name "openvpn" skips the directory check and is left for Process.Start to
			// locate.
			if(FileName!="openvpn")
			{
				FileName=Path.GetFullPath(FileName);
				if(Environment.OSVersion.Platform==PlatformID.Win32NT)
				{
					// The comparison ignores case, and the trailing separator keeps a sibling
					// directory such as AppPath followed by "x" from matching.
					if(!FileName.ToLower().StartsWith((AppPath+Path.DirectorySeparatorChar).ToLower()))
					{
						throw new UnauthorizedAccessException();
					}
				}
				else
				{
					// Off Windows the prefix test keeps case, and the path must also contain
					// app/mac/openvpn.
					if(!FileName.StartsWith(AppPath+Path.DirectorySeparatorChar) || !FileName.Contains("app/mac/openvpn"))
					{
						throw new UnauthorizedAccessException();
					}
				}
			}
			lock(ServerControl.Lock)
			{
				// Any earlier reader thread and child are ended before the shared fields are reset
				// for the new process.
				StopIt ();

				Console.WriteLine("Starting \"{0}\" {1} in {2}", FileName, Arguments, WorkDir);
				ServerControl.StdOutText="";
				ServerControl.OpenVPN=null;
				ProcessStartInfo psi =
					new ProcessStartInfo(FileName, Arguments);
				psi.UseShellExecute = false;
				psi.RedirectStandardInput = true;
				psi.RedirectStandardError = true;
				psi.RedirectStandardOutput = true;
				psi.WorkingDirectory=WorkDir;
				Console.WriteLine("Starting");
				try
				{
					ServerControl.OpenVPN=Process.Start(psi);
				}
				catch(Exception e)
				{
					Console.WriteLine("Unable to start: {0}: {1}", e.GetType().Name, e.Message);
				}
				if(ServerControl.OpenVPN==null)
				{
					Console.WriteLine ("Unable to start");
					return false;
				}
				Console.WriteLine ("Started.");
				// Standard error is read asynchronously, while standard output is consumed by
				// ControlProc on its own thread.
				ServerControl.OpenVPN.BeginErrorReadLine();

				ServerControl.ControlThread=new Thread(new ThreadStart(
					ServerControl.ControlProc
					));
				ServerControl.ControlThread.IsBackground=true;
				ServerControl.ControlThread.Start ();
				return true;
			}
		}

		public bool Running
		{
			get {
				lock(ServerControl.Lock)
				{
					if(ServerControl.OpenVPN==null)
						return false;
					return !ServerControl.OpenVPN.HasExited;
				}
			}
		}
		/*
		 * Stop the required process
		 */
		public void Stop()
		{
			Console.WriteLine("Recieved STOP request");
			lock(ServerControl.Lock)
			{
				StopIt ();
			}
		}
		void StopIt()
		{
			if(ServerControl.ControlThread!=null && ServerControl.ControlThread.IsAlive)
			{
				ServerControl.ControlThread.Abort();
			}
			if(ServerControl.OpenVPN!=null && !ServerControl.OpenVPN.HasExited)
			{
				ServerControl.OpenVPN.Kill ();
				ServerControl.OpenVPN.WaitForExit();
			}
		}
		public string StdOut {
			get {
				lock(ServerControl.Lock)
				{
					return ServerControl.StdOutText;
				}
			}
		}

		public void StopDaemon()
		{
			// The work runs on a new thread so this remote call can return before the process
			// kills itself.
			new Thread (new ThreadStart (delegate()
			{
				Console.WriteLine ("Recieved immediate STOP DAEMON request");
				lock (ServerControl.Lock) 
				{
					StopIt ();
					Thread.Sleep (500);	// Give time for the remote call to return
					Process.GetCurrentProcess ().Kill ();
				}
			})).Start ();
		}


		public int CheckConnection()
		{
			// The constant 1 lets a client confirm that it reached a server speaking this
			// interface.
			return ServerControl.Version;
		}

		/*
		 * Install KEXT
		 */
		public string InstallKExt(string KExtPath)
		{
			try
			{
				// The path is escaped and then quoted so it stays one argument; for example,
				// C:\a"b becomes "C:\\a\"b".
				ProcessStartInfo psi=new ProcessStartInfo ("kextload", "\""+KExtPath.Replace("\\", "\\\\").Replace("\"", "\\\"")+"\"");
				psi.RedirectStandardOutput=true;
				psi.UseShellExecute=false;
				using(Process proc=Process.Start (psi))
				{
					Console.WriteLine ("Kextload {0}", proc.Id);
					proc.WaitForExit ();
					// Output is read after the exit; any exception makes the method return null
					// instead.
					return proc.StandardOutput.ReadToEnd ();
				}
			}
			catch(Exception e)
			{
				Console.WriteLine (e.ToString());
				return null;
			}
		}
	}

	public static class ServerControl
	{
		internal static object Lock=new object();
		internal static Process OpenVPN=null;
		internal static Thread ControlThread=null;
		internal static string StdOutText="";
		internal delegate void LogHandler(string log);
		internal static event LogHandler OnLog;

		public static int Version {
			get {
				return 1;
			}
		}

		internal static void ControlProc()
		{
			try
			{
				StreamReader reader=OpenVPN.StandardOutput;
				// The loop ends only by return or by an exception; at end of stream ReadLine gives
				// null and Contains throws into the catch.
				for(;;)
				{
					string line=reader.ReadLine();
					if(line.Contains ("management-disconnect"))
					{
						if(!OpenVPN.HasExited)
						{
							OpenVPN.Kill ();
						}
						return;
					}
					StdOutText+=line+"\n";
					Console.WriteLine (line);
					if(OnLog!=null)
					{
						try
						{
							OnLog(line);
						}
						catch {}
					}
				}
			}
			catch
			{
				lock(Lock)
				{
					// The child is killed only if this thread is still the registered reader, so a
					// thread replaced by a newer Start leaves the new child running.
					if(ControlThread==Thread.CurrentThread && OpenVPN!=null && !OpenVPN.HasExited)
					{
						OpenVPN.Kill ();
					}
				}
			}
		}

		public static void Stop()
		{
			if(OpenVPN!=null && !OpenVPN.HasExited)
			{
				OpenVPN.Kill ();
			}
		}
		/*
		 * Start the remoting server
		 */
		public static void Start()
		{
			BinaryServerFormatterSinkProvider provider=new BinaryServerFormatterSinkProvider();
			provider.TypeFilterLevel=System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;
			System.Collections.Hashtable properties=new System.Collections.Hashtable();
			properties["name"]="server";
			properties["port"]=761;
			// The server listens only on the loopback address.
			properties["bindTo"]="127.0.0.1";
			TcpServerChannel channel=new TcpServerChannel(properties, provider);
			ChannelServices.RegisterChannel(channel, false);

			// SingleCall builds a Control for every call, which is why all state is static and why
			// each call adds its own OnLog handler.
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(Control), "Control", WellKnownObjectMode.SingleCall);
		}
	}
}
