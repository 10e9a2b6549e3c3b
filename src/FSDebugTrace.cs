using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;

namespace ZenbeFen.Tracer
{

    	/// <summary>
	/// Sends trace messages to the external debug tracer.
	/// </summary>
	public class FSDebugTrace
	{
		/// <summary>
		/// Protocol types can be used for better filtering of trace messages.
		/// </summary>
		public enum PROT { PINFO=0,
						   PERROR=1,
						   PTRACE=2, 
						 };
		/// <summary>
		/// All state is static, shared by every instance and every tracer in the process.
		/// </summary>
		private static object  m_TracObj                = null;
		private static int     m_StackDepth             = 0; 
        private static string  m_Name                   = "";
		private static bool    _bTraceIsEnabled          = false;

		[DllImport("user32.dll")]
		public static extern IntPtr FindWindow( string className, string title );

		private static Type m_TracType;

		private void Initialize()
		{
			// Only the first instance sets the name: the part of the full assembly name before the
			// first comma.
			if( m_Name.Length == 0 )
			{
				string strAssembly = GetType().Assembly.FullName;
				strAssembly        = strAssembly.Substring(0, strAssembly.IndexOf(','));

				TraceName  = strAssembly;
			}

			// The viewer object is created only if the window exists when an instance is
			// constructed. A window opened later is picked up only by a later instance.
			if( FindWindow(null, "SELBERO Debug Tracer") != IntPtr.Zero )
			{
				try
				{
					m_TracType = Type.GetTypeFromProgID("FSDebugTrace.clsDebugTrace");
					m_TracObj  = Activator.CreateInstance(m_TracType);
				}
				catch
				{
					m_TracObj = null;
				}
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public FSDebugTrace()
		{
			Initialize();
		}

		/// <summary>
		/// Sets the name that should be displayed in the front of every trace message.
		/// </summary>
		public string TraceName
		{
			set{ m_Name = value; }
		}

		/// <summary>
		/// Returns true if the debug tracer was successfully initialized, otherwise false.
		/// </summary>
		public static bool TraceIsEnabled
		{
			get
			{
				return _bTraceIsEnabled;
			}
		}
		
		/// <summary>
		/// Traces an information or error message.
		/// </summary>
		/// <param name="typ">The protocol type</param>
		/// <param name="datastr">Attached informational data</param>
		public static void ShowData(PROT  typ, string datastr)
		{
			TraceData(typ, "   " + datastr);
		}
		
		/// <summary>
		/// Traces data to the configured output channel.
		/// </summary>
		/// <param name="typ">The protocol type</param>
		/// <param name="datastr">Trace Data for protocol</param>
		protected static void TraceData(PROT  typ, string datastr)
		{
			try
			{
				if( m_TracObj != null )
				{
					// Example: at depth 3 the text is " [03] " plus 6 spaces of indent, then the
					// data.
					object[] args = new object[]{ m_Name,
													(int)typ,
													" [" + m_StackDepth.ToString().PadLeft(2, '0') + "] " 
													+ "".PadLeft(m_StackDepth * 2, ' ') 
													+ datastr};

					m_TracType.InvokeMember("ShowData",
											BindingFlags.DeclaredOnly     |
											BindingFlags.InvokeMethod     |
											BindingFlags.Public           |
											BindingFlags.NonPublic        |
											BindingFlags.Instance         ,
											null,
											m_TracObj,
											args);

					// TraceIsEnabled becomes true only after a call to the viewer has succeeded.
					if( m_TracObj != null )
						_bTraceIsEnabled = true;
				}
			}
			catch
			{
				// A failed call drops the viewer object. Nothing more is sent until a new instance
				// finds the window again.
				m_TracObj = null;
				_bTraceIsEnabled = false;
			}
		}

		/// <summary>
		/// Tracing function. This method should be called at the beginning of every
		/// method for that tracing should be enabled.
		/// Tracing behaviour is defined by the 
		/// <c>iLevel</c> parameter: <p></p>
		/// 0 - just defines the tracing border (beginning of method)<p></p>
		/// 1 - Shows the method parameters<p></p>
		/// 2 - Parameters and class member variables<p></p>
		/// </summary>
		/// <param name="iLevel">The Trace level of a method</param>
		public static void TraceIn(int iLevel)
		{
			if( m_TracObj != null )
			{
				try
				{
					// Frame 2 is the caller's caller, which is the traced method when this is
					// reached through VeldeLin.TraceIn.
					StackFrame frame = new StackFrame(2);
					MethodBase method = frame.GetMethod();
					TraceData(PROT.PTRACE , "-> " + method.ReflectedType.Name + "::" + method.Name);

					// Parameter lines are sent for iLevel 1 and above.
					if(iLevel > 0)
					{
						// check for parameters of a function
						ParameterInfo[] parameters = method.GetParameters();

						foreach(ParameterInfo param in parameters)
						{
							MemberInfo mem = param.Member;
							TraceData(PROT.PTRACE, "Parameter " + param.Name + 
								":" + mem.ToString() + ":" + mem.ReflectedType.ToString());
						}
					}
					// Depth grows only while a viewer object exists. Each TraceIn needs one
					// TraceOut to keep the indent right.
					m_StackDepth++;
				}
				catch{}
			}
		}

		/// <summary>
		/// Closes a tracing block. An TraceOut has always to be
		/// called at the end of every tracing frame.
		/// Every Trace function block must start with TraceIn
		/// and it must end with TraceOut. You should also ensure
		/// that Every TraceIn is followed by one TraceOut for code
		/// after the trace area. So you should be aware of trapping
		/// the all exit points of a subroutine.
		/// </summary>
		public static void TraceOut()
		{
			if( m_TracObj  != null )
			{
				try
				{
					StackFrame frame = new StackFrame(2);

					m_StackDepth--;
					// Clamped so that an extra TraceOut cannot make the depth negative.
					if( m_StackDepth < 0 )
						 m_StackDepth = 0 ;

					MethodBase method = frame.GetMethod();

					TraceData(PROT.PTRACE , "<- " + method.ReflectedType.Name + "::" + method.Name);
				}
 				catch{}
			}
		}

		public static void TraceOut(TimeMeasure debugtime)
		{
			try
			{
				// Frame 1 is the direct caller, so this overload must be called from the traced
				// method itself.
				StackFrame frame = new StackFrame(1);

				m_StackDepth--;
				if( m_StackDepth < 0 )
					m_StackDepth = 0 ;

				MethodBase method = frame.GetMethod();

				string text = method.ReflectedType.Name + "::" + method.Name;
				// With null, only the method name is sent.
				if (debugtime != null) 
				{
					text = text + " (" + debugtime.ToString() +")";
				}

				if( m_TracObj  != null )
					TraceData(PROT.PTRACE , "<- " + text );
			}
			catch{}
		}

		public static void ShowException(System.Exception exp)
		{
			try
			{
				TraceData(PROT.PERROR , "ERROR: " + exp.Message);
			}
			catch{}
		}
	}
}
