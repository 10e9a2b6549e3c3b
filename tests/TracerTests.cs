/*
 * Exercises the tracer end to end: each test writes an XML config into a fresh temp folder, starts
 * a tracer from it, makes calls, then releases the tracer and reads the log file back to check its
 * lines. Private static state is reached by reflection, both to predict log file names from the
 * next instance ID and to plant a recording object where the debug viewer would be. The viewer
 * test clears that object in a finally block so later tests run without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using ZenbeFen.Tracer;

// VeldeLin's instance ID and FSDebugTrace's fields are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenbeFen.Tracer.Tests
{
	public class TracerTests
	{
		/// <summary>
		/// Start replaces {dir} with the test's folder, and the tracer then inserts its instance ID
		/// into the name, so with ID 5 t.log becomes t05.log.
		/// </summary>
		const string LOG = "<LogFile filename=\"{dir}/t.log\"/>";

		static string NewDir()
		{
			string strDir = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString("N") );
			Directory.CreateDirectory( strDir );
			return strDir;
		}

		/// <summary>
		/// The gbd prefix is declared on this root element; the config test shows that a prefix
		/// declared only below an outer root makes the config fail.
		/// </summary>
		static string Gbd( string strElements )
		{
			return "<gbd:gbDebug xmlns:gbd=\"urn:test\">" + strElements + "</gbd:gbDebug>";
		}

		/// <summary>
		/// The level is concatenated as text, so a test can also pass a non-numeric value such as
		/// "x".
		/// </summary>
		static string Module( string strName, object level )
		{
			return "<Module name=\"" + strName + "\" level=\"" + level + "\"/>";
		}

		/// <summary>
		/// Writes the config into the folder, then creates and initializes a tracer with it.
		/// </summary>
		static VeldeLin Start( string strDir, string strXml )
		{
			string strConfig = Path.Combine( strDir, "Trace.xml" );
			File.WriteAllText( strConfig, strXml.Replace("{dir}", strDir) );
			VeldeLin tracer = new VeldeLin();
			tracer.Initialize( "Test", strConfig );
			return tracer;
		}

		static string ReadLog( VeldeLin tracer, string strDir )
		{
			// Release closes the log first; Single then fails the test unless exactly one file in
			// the folder matches t*.log.
			tracer.Release();
			return File.ReadAllText( Directory.GetFiles( strDir, "t*.log" ).Single() );
		}

		/// <summary>
		/// Reads the private static counter behind instance IDs and pads it to two digits, as the
		/// log names expect; call it before Start so it matches the tracer about to be created.
		/// </summary>
		static string NextId()
		{
			object id = typeof(VeldeLin).GetField( "_ID", BindingFlags.NonPublic | BindingFlags.Static ).GetValue(null);
			return id.ToString().PadLeft(2, '0');
		}

		[Fact]
		public void Initialize_replaces_the_log_and_Trace_writes_prefixed_level_filtered_lines()
		{
			string strDir = NewDir();
			string strId = NextId();
			string strLog = Path.Combine( strDir, "t" + strId + ".log" );
			// A stale file with the expected name shows that Initialize overwrites it instead of
			// appending or choosing a new name.
			File.WriteAllText( strLog, "old" );

			VeldeLin tracer = Start( strDir, Gbd( LOG + Module("DTM1", 3) ) );
			// With DTM1 set to 3 the test expects this AVERAGED line to be written and the RARELY
			// and OFF lines to be dropped.
			tracer.Trace( TRACE_MODULE.DTM1, TRACE_LEVEL.AVERAGED, "first\nsecond" );
			tracer.Trace( TRACE_MODULE.DTM1, TRACE_LEVEL.RARELY, "rarely" );
			tracer.Trace( TRACE_MODULE.DTM1, TRACE_LEVEL.OFF, "off" );

			string strText = ReadLog( tracer, strDir );
			Assert.Equal( new[] { strLog }, Directory.GetFiles( strDir, "*.log" ) );
			// The embedded newline is written unchanged; the prefix is four colon-separated
			// numbers, then the tracer name and the two-digit ID.
			Assert.Matches( @"^\d+:\d+:\d+:\d+:  \[Test/" + strId + @"\]  first\nsecond\r?\n$", strText );
		}

		[Fact]
		public void Error_is_written_only_when_its_level_passes()
		{
			string strDir = NewDir();
			VeldeLin tracer = Start( strDir, Gbd( LOG + Module("SDK", 2) ) );
			tracer.Error( TRACE_MODULE.SDK, TRACE_LEVEL.FREQUENTLY, "passes" );
			tracer.Error( TRACE_MODULE.SDK, TRACE_LEVEL.AVERAGED, "filtered" );

			string strLog = ReadLog( tracer, strDir );
			Assert.EndsWith( "]  passes" + Environment.NewLine, strLog );
			Assert.DoesNotContain( "filtered", strLog );
		}

		[Theory]
		[InlineData("COM1", 9600)]
		public void Params_names_each_parameter_with_its_value( string port, int baud )
		{
			string strDir = NewDir();
			VeldeLin tracer = Start( strDir, Gbd( LOG + Module("JOB", 1) ) );
			tracer.Params( TRACE_MODULE.JOB, TRACE_LEVEL.ALWAYS, port, baud );
			tracer.Params( TRACE_MODULE.JOB, TRACE_LEVEL.ALWAYS, port );
			// The expected log holds a single line, so the call with one value and the call with a
			// null second value must write nothing.
			tracer.Params( TRACE_MODULE.JOB, TRACE_LEVEL.ALWAYS, port, null );

			Assert.Matches( @"^[^\n]*\]  \[port:COM1\] \[baud:9600\] \r?\n$", ReadLog( tracer, strDir ) );
		}

		[Fact]
		public void Exceptions_and_failed_asserts_are_logged_whatever_the_levels()
		{
			string strDir = NewDir();
			// FDT is at level 0, yet every exception and the failed assert below is expected in
			// the log.
			VeldeLin tracer = Start( strDir, Gbd( LOG + Module("FDT", 0) ) );
			Exception ex = new InvalidOperationException("boom");
			tracer.Exception( TRACE_MODULE.FDT, ex );
			tracer.Exception( TRACE_MODULE.FDT, "while reading", ex );
			tracer.Assert( true, "holds" );
			tracer.Assert( false, "broken" );

			// Exception with a message writes the message line before the exception line;
			// Assert(true) writes nothing, and the failed assert's text appears bare, without the
			// time and tracer prefix.
			string[] lines = ReadLog( tracer, strDir ).Split( Environment.NewLine );
			Assert.EndsWith( "]  Exception caught (boom)", lines[0] );
			Assert.EndsWith( "]  while reading", lines[1] );
			Assert.EndsWith( "]  Exception caught (boom)", lines[2] );
			Assert.Equal( new[] { "broken", "" }, lines.Skip(3) );
		}

		[Fact]
		public void CheckTraceLevel_passes_any_module_of_the_mask_and_IsEnabled_needs_a_level_and_an_output()
		{
			VeldeLin tracer = Start( NewDir(), Gbd( LOG + Module("DTM1", 3) ) );
			// The mask passes because DTM1 alone passes; DTM2 has no Module entry and fails even
			// at ALWAYS.
			Assert.True( tracer.CheckTraceLevel( TRACE_MODULE.DTM1 | TRACE_MODULE.DTM2, TRACE_LEVEL.AVERAGED ) );
			Assert.False( tracer.CheckTraceLevel( TRACE_MODULE.DTM2, TRACE_LEVEL.ALWAYS ) );
			Assert.True( tracer.IsEnabled );
			tracer.Release();

			// Without a LogFile element IsEnabled is false despite a level, and with a log but
			// every level at 0 it is false as well.
			Assert.False( Start( NewDir(), Gbd( Module("DTM1", 3) ) ).IsEnabled );
			VeldeLin allOff = Start( NewDir(), Gbd( LOG + Module("DTM1", 0) ) );
			Assert.False( allOff.IsEnabled );
			allOff.Release();
		}

		[Fact]
		public void Release_closes_the_log_and_may_be_called_twice()
		{
			string strDir = NewDir();
			VeldeLin tracer = Start( strDir, Gbd( LOG + Module("CHANNEL", 1) ) );
			tracer.Trace( TRACE_MODULE.CHANNEL, TRACE_LEVEL.ALWAYS, "before" );
			tracer.Release();
			// Tracing after Release is dropped without error, and the second Release does not
			// throw.
			tracer.Trace( TRACE_MODULE.CHANNEL, TRACE_LEVEL.ALWAYS, "after" );
			tracer.Release();

			string strLog = ReadLog( tracer, strDir );
			Assert.Contains( "before", strLog );
			Assert.DoesNotContain( "after", strLog );
		}

		[Fact]
		public void Config_errors_are_traced_not_thrown()
		{
			string strDir = NewDir();
			VeldeLin missing = new VeldeLin();
			// A missing config file raises no exception; the tracer simply lets nothing pass.
			missing.Initialize( "Test", Path.Combine( strDir, "none.xml" ) );
			Assert.False( missing.CheckTraceLevel( TRACE_MODULE.GENERICBASE, TRACE_LEVEL.ALWAYS ) );

			// The prefix is declared below the root only.
			VeldeLin undeclared = Start( strDir, "<root>" + Gbd( LOG + Module("GenericBase", 4) ) + "</root>" );
			Assert.False( undeclared.CheckTraceLevel( TRACE_MODULE.GENERICBASE, TRACE_LEVEL.ALWAYS ) );

			// An invalid StackTrace value rejects the whole config, LogFile included, so no log is
			// created.
			VeldeLin badStack = Start( strDir, Gbd( "<StackTrace value=\"x\"/>" + LOG + Module("GenericBase", 4) ) );
			Assert.False( badStack.CheckTraceLevel( TRACE_MODULE.GENERICBASE, TRACE_LEVEL.ALWAYS ) );
			Assert.Empty( Directory.GetFiles( strDir, "*.log" ) );

			// A bad level keeps the earlier GenericBase entry, but neither Communication nor DTM1,
			// which follows it, is expected to pass.
			VeldeLin badLevel = Start( strDir, Gbd( Module("GenericBase", 4) + Module("Communication", "x") + Module("DTM1", 4) ) );
			Assert.True( badLevel.CheckTraceLevel( TRACE_MODULE.GENERICBASE, TRACE_LEVEL.RARELY ) );
			Assert.False( badLevel.CheckTraceLevel( TRACE_MODULE.COMMUNICATION | TRACE_MODULE.DTM1, TRACE_LEVEL.ALWAYS ) );

			string strId = NextId();
			// When the filename has no extension, the ID is appended at its end.
			Start( strDir, Gbd( "<LogFile filename=\"{dir}/plain\"/>" ) ).Release();
			Assert.True( File.Exists( Path.Combine( strDir, "plain" + strId ) ) );
		}

		/// <summary>
		/// Stands where the debug viewer's COM object would, and records what reaches it.
		/// </summary>
		class RecordingViewer
		{
			public List<string> Lines = new List<string>();
			/// <summary>
			/// Set Fail to make ShowData throw, to check how the tracer reacts to a viewer that
			/// stops working.
			/// </summary>
			public bool Fail;

			public void ShowData( string name, int type, string text )
			{
				if( Fail )
					throw new InvalidOperationException("viewer closed");
				Lines.Add( name + "|" + type + "|" + text );
			}
		}

		static void SetViewer( object viewer )
		{
			const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
			// The object and its Type go into two private static fields; passing null clears both.
			typeof(FSDebugTrace).GetField( "m_TracObj", flags ).SetValue( null, viewer );
			typeof(FSDebugTrace).GetField( "m_TracType", flags ).SetValue( null, viewer?.GetType() );
		}

		void Outer( VeldeLin tracer )
		{
			tracer.TraceIn();
			Inner( tracer );
			tracer.TraceOut();
		}

		void Inner( VeldeLin tracer )
		{
			tracer.TraceIn();
			tracer.TraceOut();
		}

		void Measured( VeldeLin tracer, int count )
		{
			tracer.TraceIn();
			// Passes a fresh TimeMeasure to the static TraceOut, whose exit line then carries the
			// elapsed time.
			FSDebugTrace.TraceOut( new TimeMeasure() );
		}

		[Fact]
		public void The_viewer_gets_trace_lines_method_frames_and_is_dropped_when_it_fails()
		{
			RecordingViewer viewer = new RecordingViewer();
			SetViewer( viewer );
			try
			{
				VeldeLin tracer = Start( NewDir(), Gbd( "<StackTrace value=\"1\"/>" + Module("GenericBase", 1) ) );
				// The name is set through a throwaway instance yet appears on every later viewer
				// line, so TraceName is shared state.
				new FSDebugTrace().TraceName = "Viewer";
				tracer.Trace( TRACE_MODULE.GENERICBASE, TRACE_LEVEL.ALWAYS, "one\r\nline" );
				Assert.True( FSDebugTrace.TraceIsEnabled );
				Outer( tracer );
				Measured( Start( NewDir(), Gbd( "<StackTrace value=\"2\"/>" ) ), 5 );
				FSDebugTrace.ShowData( FSDebugTrace.PROT.PINFO, "info" );
				FSDebugTrace.ShowException( new Exception("boom") );

				// The bracketed number is the call depth and each level indents two more spaces;
				// an entry line shows Class::Method followed by one Parameter line per argument.
				string[] expected =
				{
					"Viewer|2| [00]    [Test/",
					"Viewer|2| [00] -> TracerTests::Outer",
					"Viewer|2| [00] Parameter tracer:",
					"Viewer|2| [01]   -> TracerTests::Inner",
					"Viewer|2| [01]   Parameter tracer:",
					"Viewer|2| [01]   <- TracerTests::Inner",
					"Viewer|2| [00] <- TracerTests::Outer",
					"Viewer|2| [00] -> TracerTests::Measured",
					"Viewer|2| [00] Parameter tracer:",
					"Viewer|2| [00] Parameter count:",
					"Viewer|2| [00] <- TracerTests::Measured (0:0:0:",
					"Viewer|0| [00]    info",
					"Viewer|1| [00] ERROR: boom",
				};
				Assert.Equal( expected.Length, viewer.Lines.Count );
				for( int i = 0; i < expected.Length; i++ )
					Assert.StartsWith( expected[i], viewer.Lines[i] );
				// The viewer copy drops the CR LF, so "one\r\nline" arrives joined.
				Assert.EndsWith( "]  oneline", viewer.Lines[0] );

				// Once ShowData throws, the viewer is dropped: TraceIsEnabled turns false, and
				// nothing reaches it even after it stops failing.
				viewer.Fail = true;
				FSDebugTrace.ShowData( FSDebugTrace.PROT.PINFO, "lost" );
				Assert.False( FSDebugTrace.TraceIsEnabled );
				viewer.Fail = false;
				FSDebugTrace.ShowData( FSDebugTrace.PROT.PINFO, "still lost" );
				Assert.Equal( expected.Length, viewer.Lines.Count );
			}
			finally
			{
				SetViewer( null );
			}
		}

		[Fact]
		public void TimeMeasure_and_LoadTextFile()
		{
			// TimeMeasure prints four colon-separated numbers, the same shape as the log line
			// prefix.
			Assert.Matches( @"^\d+:\d+:\d+:\d+$", new TimeMeasure().ToString() );

			string strFile = Path.Combine( NewDir(), "text.txt" );
			File.WriteAllText( strFile, "a\nb\n" );
			// LoadTextFile joins lines with no separator, so "a\nb\n" gives "ab"; a missing file
			// gives an empty string instead of throwing.
			Assert.Equal( "ab", FileUtils.LoadTextFile( strFile ) );
			Assert.Equal( "", FileUtils.LoadTextFile( strFile + ".missing" ) );
		}
	}
}
