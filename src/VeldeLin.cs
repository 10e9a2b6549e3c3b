using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Diagnostics;
using System.Reflection;

namespace ZenbeFen.Tracer
{
	/// <summary>
	/// Defines the possible trace modules. Values can be or'ed for a common trace level.
	/// </summary>
	[Flags]
	public enum TRACE_MODULE
	{
		/// <summary>
		/// FDT_ENGINE and FDT main module
		/// </summary>
		FDT = 0x00000001,
		/// <summary>
		/// Classes in SDK namespace
		/// </summary>
		SDK = 0x00000002,
		/// <summary>
		/// Communication handling between FDT and DTM
		/// </summary>
		COMMUNICATION = 0x00000004,
		/// <summary>
		/// FDT GenericBase module
		/// </summary>
		GENERICBASE = 0x00000008,
		/// <summary>
		/// FDT Job module
		/// </summary>
		JOB = 0x00000010,
		/// <summary>
		/// FDT Channel module
		/// </summary>
		CHANNEL = 0x00000020,
		/// <summary>
		/// DTM1 module
		/// </summary>
		DTM1 = 0x00010000,
		/// <summary>
		/// DTM2 module
		/// </summary>
		DTM2 = 0x00020000,
		/// <summary>
		/// DTM3 module
		/// </summary>
		DTM3 = 0x00040000,
		/// <summary>
		/// DTM4 module
		/// </summary>
		DTM4 = 0x00080000
	}

	/// <summary>
	/// Defines the possible trace levels. Values can be or'ed for a common trace level.
	/// </summary>
	[Flags]
	public enum TRACE_LEVEL
	{
		/// <summary>
		/// Trace is OFF. Nothing will be tracet.
		/// </summary>
		OFF = 0,
		/// <summary>
		/// Extrem trace level. Values are always traced in that trace level.
		/// </summary>
		ALWAYS = 1,
		/// <summary>
		/// High trace level
		/// </summary>
		FREQUENTLY = 2,
		/// <summary>
		/// Medium trace level
		/// </summary>
		AVERAGED = 3,
		/// <summary>
		/// Low trace level
		/// </summary>
		RARELY = 4
	}

	/// <summary>
	/// Traces messages per module and trace level to a log file and the debug tracer.
	/// </summary>
	public class VeldeLin
	{
		/// <summary>
		/// Started in the constructor, so the prefix timestamp is the time elapsed since this
		/// object was created, not wall-clock time.
		/// </summary>
		TimeMeasure _timeStamp;

		private string _strPrefixNoTimeStamp;
		/// <summary>
		/// The timestamp is only added while a log file is open. Without a LogFile entry, or after
		/// Release, the prefix has none.
		/// </summary>
		private string _strPrefix
		{
			get
			{
				// if LogStream is defined then add timestamp
				if (_fLogStream != null)
					return _timeStamp.ToString() + ":  " + _strPrefixNoTimeStamp;
				else
					return _strPrefixNoTimeStamp;
			}
			set
			{ 
				_strPrefixNoTimeStamp = value;
			}
		}

		private Hashtable _TraceLevel;
		private bool _bTraceEnabled = false;
		private int _iStackTraceLevel = 0;

		/// <summary>
		/// Shared by all instances, so each initialized tracer gets its own two-digit ID for its
		/// prefix and its log file name.
		/// </summary>
		private static int _ID = 0;
		private FSDebugTrace _FSDebugTrace;
		private StreamWriter _fLogStream = null;

		/// <summary>
		/// Constructor.
		/// </summary>
		public VeldeLin()
		{
			_timeStamp = new TimeMeasure();
			_TraceLevel = new Hashtable();
			_FSDebugTrace = new FSDebugTrace();
		}

		/// <summary>
		/// Initializes the trace object with an assembyl name and a configuration file.
		/// </summary>
		/// <param name="strAssemblyName">Name of the assembly to trace. This name will be displayedin front of each trace line.</param>
		/// <param name="strConfigurationFile">Name of xml file to be used as configuration document.</param>
		public void Initialize( string strAssemblyName, string strConfigurationFile )
		{
			// Example: the fourth instance to be initialized gets "03". From the hundredth on, the
			// ID has three digits.
			string id = _ID.ToString().PadLeft(2, '0');
			_strPrefix = "[" + strAssemblyName + "/" + id + "]  ";
			_ID++;

			try
			{
				// load config file
				string strXml = FileUtils.LoadTextFile( strConfigurationFile );

				// A missing config file gives an empty string. Then no module is registered and
				// nothing passes the level check.
				if( strXml!="" )
				{
					// Only prefixes declared on the root element are known. The config must
					// declare gbd there, or every query below throws and configuration ends.
					XmlSeeker xmlSeeker = new	XmlSeeker(strXml);
                    
					// load stack trace level
					XmlNode xmlNode = xmlSeeker.SelectSingleNode( "//gbd:gbDebug//StackTrace/@value" );
					if( xmlNode!=null )
                    {
						// A non-numeric value throws here, skipping the log file and all module
						// levels below.
						_iStackTraceLevel = Convert.ToInt32(xmlNode.InnerText);
                    }

					// load log file name
					xmlNode = xmlSeeker.SelectSingleNode( "//gbd:gbDebug//LogFile/@filename" );
					if( xmlNode!=null )
					{
						try
						{
							string strLogFileName = xmlNode.InnerText;
							// The first dot in the whole string is used. Example: with ID "03",
							// "trace.log" becomes "trace03.log" and "my.trace.log" becomes
							// "my03.trace.log".
							int ind = strLogFileName.IndexOf(".");
							if( ind>=0 )
							{
								// put ID in front of file suffix
								strLogFileName = strLogFileName.Substring(0, ind) + id + strLogFileName.Substring(ind, strLogFileName.Length-ind);
							}
							else
							{
								// append id to file name
								strLogFileName += id;
							}

							// delete old file
							if( File.Exists( strLogFileName ) )
								File.Delete(strLogFileName);

							_fLogStream = File.CreateText(strLogFileName);
							// Every line is flushed at once, so lines already written are kept
							// even if Release is never called.
							_fLogStream.AutoFlush = true;
						}
						catch(Exception ex)
						{
							// The stream is still null here, so this reaches the debug viewer
							// only. Module levels below are still loaded.
							Exception( TRACE_MODULE.GENERICBASE, ex );
						}
					}
                    
					// load trace levels for modules
					AddModuleTraceLevel( TRACE_MODULE.GENERICBASE, "GenericBase", ref xmlSeeker, ref _TraceLevel );
					// A non-numeric level throws out of this sequence. That module and every one
					// listed after it stay unregistered and are never traced.
					AddModuleTraceLevel( TRACE_MODULE.COMMUNICATION, "Communication", ref xmlSeeker, ref _TraceLevel );
					AddModuleTraceLevel( TRACE_MODULE.DTM1, "DTM1", ref xmlSeeker, ref _TraceLevel );
					AddModuleTraceLevel( TRACE_MODULE.DTM2, "DTM2", ref xmlSeeker, ref _TraceLevel );
					AddModuleTraceLevel( TRACE_MODULE.DTM3, "DTM3", ref xmlSeeker, ref _TraceLevel );
					AddModuleTraceLevel( TRACE_MODULE.DTM4, "DTM4", ref xmlSeeker, ref _TraceLevel );
					AddModuleTraceLevel( TRACE_MODULE.FDT, "FDT", ref xmlSeeker, ref _TraceLevel );
					AddModuleTraceLevel( TRACE_MODULE.SDK, "SDK", ref xmlSeeker, ref _TraceLevel );
					AddModuleTraceLevel( TRACE_MODULE.JOB, "JOB", ref xmlSeeker, ref _TraceLevel );
					AddModuleTraceLevel( TRACE_MODULE.CHANNEL, "CHANNEL", ref xmlSeeker, ref _TraceLevel );
				}
			}
			catch( Exception ex )
			{
				// Failures are traced, not rethrown. The tracer keeps working with whatever was
				// loaded before the failure.
				Exception( TRACE_MODULE.GENERICBASE, ex );
			}
		}

		/// <summary>
		/// Adds a module to the internal list of traceable modules. The trace level is taken from the config file and the docment element with name=xxx.
		/// </summary>
		private void AddModuleTraceLevel( TRACE_MODULE trcModule, string strConfigName, ref XmlSeeker xmlSeeker, ref Hashtable htTraceLevel )
		{
			// A module without a Module entry is registered with level 0, so it is never traced.
			int iModLevel = 0;

			// load module trace level
			XmlNode xmlNode = xmlSeeker.SelectSingleNode( "//gbd:gbDebug//Module[@name=\"" + strConfigName + "\"]/@level" );
			if( xmlNode!=null )
			{
				iModLevel = Convert.ToInt32(xmlNode.InnerText);
				// Any level above 0 turns IsEnabled on, and it is never turned off again.
				if( iModLevel>0 )
					_bTraceEnabled = true;
			}

			// Hashtable.Add throws on a duplicate key, so a second Initialize on the same instance
			// fails here and is caught in Initialize.
			htTraceLevel.Add( trcModule, iModLevel );
		}

		/// <summary>
		/// Checks if a trace level is valid for a module. This depends on the configuration file.
		/// </summary>
		public bool CheckTraceLevel(TRACE_MODULE trcModule, TRACE_LEVEL enTraceLevel )
		{
			// True if any module in the mask passes. Bits not listed below are ignored.
			bool bRet = false;

			if( (int)(trcModule & TRACE_MODULE.COMMUNICATION) > 0 )
				bRet |= CheckSingleTraceLevel( TRACE_MODULE.COMMUNICATION, enTraceLevel );
			if( (int)(trcModule & TRACE_MODULE.DTM1) > 0 )
				bRet |= CheckSingleTraceLevel( TRACE_MODULE.DTM1, enTraceLevel );
			if( (int)(trcModule & TRACE_MODULE.DTM2) > 0 )
				bRet |= CheckSingleTraceLevel( TRACE_MODULE.DTM2, enTraceLevel );
			if( (int)(trcModule & TRACE_MODULE.DTM3) > 0 )
				bRet |= CheckSingleTraceLevel( TRACE_MODULE.DTM3, enTraceLevel );
			if( (int)(trcModule & TRACE_MODULE.DTM4) > 0 )
				bRet |= CheckSingleTraceLevel( TRACE_MODULE.DTM4, enTraceLevel );
			if( (int)(trcModule & TRACE_MODULE.FDT) > 0 )
				bRet |= CheckSingleTraceLevel( TRACE_MODULE.FDT, enTraceLevel );
			if( (int)(trcModule & TRACE_MODULE.GENERICBASE) > 0 )
				bRet |= CheckSingleTraceLevel( TRACE_MODULE.GENERICBASE, enTraceLevel );
			if( (int)(trcModule & TRACE_MODULE.SDK) > 0 )
				bRet |= CheckSingleTraceLevel( TRACE_MODULE.SDK, enTraceLevel );
			if( (int)(trcModule & TRACE_MODULE.JOB) > 0 )
				bRet |= CheckSingleTraceLevel( TRACE_MODULE.JOB, enTraceLevel );
			if( (int)(trcModule & TRACE_MODULE.CHANNEL) > 0 )
				bRet |= CheckSingleTraceLevel( TRACE_MODULE.CHANNEL, enTraceLevel );

			return bRet;
		}

		/// <summary>
		/// Checks if a trace level is valid for a single module. This depends on the configuration file.
		/// </summary>
		private bool CheckSingleTraceLevel(TRACE_MODULE trcModule, TRACE_LEVEL enTraceLevel )
		{
			bool bRet = false;
			// Levels compare as ordered numbers, not as flags. Example: module level 3 passes
			// ALWAYS, FREQUENTLY and AVERAGED but not RARELY, and OFF never passes.
			// ALWAYS|FREQUENTLY is 3, the same as AVERAGED.
			if( _TraceLevel!=null && _TraceLevel.Contains( trcModule ) && (int)enTraceLevel>0 )
			{
				bRet = (int)_TraceLevel[trcModule] >= (int)enTraceLevel;
			}
			return bRet;
		}

		/// <summary>
		/// Releases all internal resources.
		/// </summary>
		public void Release()
		{
			// A second call does nothing. Later messages still reach the debug viewer, but without
			// a timestamp.
			if( _fLogStream!=null )
			{
				_fLogStream.Close();
				_fLogStream = null;
			}
		}

		public void TraceIn()
		{
			// Sent only when the StackTrace setting is above 0, with the traced method's parameters.
			if( _iStackTraceLevel>0 )
				FSDebugTrace.TraceIn(_iStackTraceLevel);

		}

		public void TraceOut()
		{
			if( _iStackTraceLevel>0 )
				FSDebugTrace.TraceOut();
		}

		public void Trace( TRACE_MODULE Module, TRACE_LEVEL Level, string strText )
		{
			if( CheckTraceLevel( Module, Level ) )
			{
				string strDebugText = _strPrefix + strText;

				// The log gets the text with its line breaks. Only the viewer copy below has them
				// removed, so it stays on one line.
				if( _fLogStream!=null )
					_fLogStream.WriteLine( strDebugText );

				strDebugText = strDebugText.Replace("\n", "");
				strDebugText = strDebugText.Replace("\r", "");
				Trace( FSDebugTrace.PROT.PTRACE, strDebugText );
			}
		}

		public void Error( TRACE_MODULE Module, TRACE_LEVEL Level, string strText )
		{
			if( CheckTraceLevel( Module, Level ) )
			{
				Trace( FSDebugTrace.PROT.PERROR, _strPrefix + strText );
				// always trace to log file
				if( _fLogStream!=null )
					_fLogStream.WriteLine( _strPrefix + strText );
			}
		}

		/// <summary>
		/// Ignores the configured levels: exceptions always go to the viewer, and to the log when
		/// one is open.
		/// </summary>
		public void Exception( TRACE_MODULE Module, System.Exception ex )
		{
			// always trace exceptions
			string str = _strPrefix + "Exception caught ("+ex.Message+")" + ex.StackTrace;
			Trace( FSDebugTrace.PROT.PERROR, str );
			// always trace to log file
			if( _fLogStream!=null )
				_fLogStream.WriteLine( str );
		}

		public void Exception( TRACE_MODULE Module, string strAdditionalInfo, System.Exception ex )
		{
			// always trace exceptions
			string str = _strPrefix + strAdditionalInfo;
			Trace( FSDebugTrace.PROT.PERROR, str );
			// always trace to log file
			if( _fLogStream!=null )
				_fLogStream.WriteLine( str );

			// always trace exceptions
			str = _strPrefix + "Exception caught ("+ex.Message+")" + ex.StackTrace;
			Trace( FSDebugTrace.PROT.PERROR, str );
			// always trace to log file
			if( _fLogStream!=null )
				_fLogStream.WriteLine( str );

		}

		public void Assert(bool bCheck, string strMessage )
		{
			// Only a failed check is traced, regardless of module levels. The viewer line names
			// the calling type and method.
			if( bCheck )
				return;
			StackFrame frame = new StackFrame(1);
			MethodBase method = frame.GetMethod();
			string text = _strPrefix +
				"Assertion failed in " +
				method.ReflectedType.Name +
				"::" + method.Name +
				": " + strMessage;
			Trace( FSDebugTrace.PROT.PERROR, text );
			// always trace to log file
			if( _fLogStream!=null )
				_fLogStream.WriteLine( strMessage );
		}

		public bool IsEnabled
		{
			get
			{
				// Needs a module level above 0 plus an output: a log file, or a viewer that has
				// accepted at least one message.
				return ( _bTraceEnabled && ( FSDebugTrace.TraceIsEnabled || _fLogStream!=null ) );
			}
		}

		public void Params(TRACE_MODULE Module, TRACE_LEVEL Level, params object[] objValues)
		{
			StackFrame frame = new StackFrame(1);
			MethodBase method = frame.GetMethod();
			// Frame 1 is the method calling Params. Nothing is traced unless the value count
			// equals its parameter count.
			ParameterInfo[] parameters = method.GetParameters();
			string text = null;
			// Make sure we've got info on all the parameters
			if (objValues.Length == parameters.Length) 
			{
				try 
				{
					text = objValues.Length==0 ? "[NoParameters]" : "";
					for (int i = 0; i < objValues.Length; i++) 
					{
						// A null value makes ToString throw, and then nothing is traced.
						text = text + "[" + parameters[i].Name + ":" + objValues[i].ToString() + "] ";
					}
				}
				catch 
				{
					// if there's a problem with reading a parameter, trace nothing
					text = null;
				}
			}
			if (text != null) 
			{
				Trace( Module, Level, text );
			}
		}

		private static void Trace( FSDebugTrace.PROT prot, string strText)
		{
			// The text reaches the viewer only if a viewer object exists; otherwise it is dropped.
			FSDebugTrace.ShowData( prot, strText );
		}
	}
}
