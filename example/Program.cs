/*
 * Walks through the tracer's calls in the order a caller makes them: initialize from a config
 * file, write traces, an error, exceptions, a failed assert and a method frame, then release.
 */
using System;
using ZenbeFen.Tracer;

namespace ZenbeFen.Tracer.Example
{
	/// <summary>
	/// Uses the tracer as a caller would. The first argument is the config file's path.
	/// </summary>
	class Program
	{
		static VeldeLin _Tracer;

		static void Main( string[] args )
		{
			_Tracer = new VeldeLin();
			// Main reads args[0] without a check, so running with no argument throws before any
			// tracing starts.
			_Tracer.Initialize( "Example", args[0] );

			_Tracer.Trace( TRACE_MODULE.GENERICBASE, TRACE_LEVEL.FREQUENTLY, "Trace at a level that passes" );
			_Tracer.Trace( TRACE_MODULE.DTM2, TRACE_LEVEL.ALWAYS, "Trace at a level that does not pass" );
			_Tracer.Error( TRACE_MODULE.FDT, TRACE_LEVEL.ALWAYS, "An error" );
			Connect( "COM1", 9600 );

			try
			{
				throw new InvalidOperationException( "Device not found" );
			}
			catch( Exception ex )
			{
				_Tracer.Exception( TRACE_MODULE.COMMUNICATION, ex );
				_Tracer.Exception( TRACE_MODULE.COMMUNICATION, "While connecting", ex );
			}

			_Tracer.Assert( 1 + 1 == 3, "Arithmetic is broken" );
			Console.WriteLine( "IsEnabled: " + _Tracer.IsEnabled );
			_Tracer.Release();
		}

		static void Connect( string strPort, int iBaudRate )
		{
			// TraceIn and TraceOut bracket Connect's body; Params between them logs each value
			// under its name.
			_Tracer.TraceIn();
			_Tracer.Params( TRACE_MODULE.COMMUNICATION, TRACE_LEVEL.ALWAYS, strPort, iBaudRate );
			_Tracer.TraceOut();
		}
	}
}
