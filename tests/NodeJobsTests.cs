/*
 * Tests the Node menu jobs against simulated buses and nodes, reading the results back from the
 * application log. Write and Read wrap the parameter dialogs: each clears the log, sets the
 * dialog's answer, opens the menu and waits for the closing log line, so later assertions see only
 * that job's lines. Most tests select a bus and node first, because node jobs log an error instead
 * of running without one. The last test reads a drive file directory straight from a temporary
 * file rather than through the menus.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DD.Comm;
using Xunit;

namespace DDCommTestApp.Tests
{
	/// <summary>
	/// The jobs of the Node menu, on the simulated drives of stubs/DDComm/simulation.txt.
	/// </summary>
	public class NodeJobsTests
	{
		/// <summary>
		/// Builds a path below the folder the tests run from, where the drivefiles copies used for
		/// expected sizes and contents lie.
		/// </summary>
		static string Beside(params string[] path)
		{
			return Path.Combine(new string[] { AppDomain.CurrentDomain.BaseDirectory }.Concat(path).ToArray());
		}

		/// <summary>
		/// Node > Write parameter... on the selected node; waits until the write has ended.
		/// </summary>
		static void Write(AppDriver app, ushort number, Param.Type type, string value)
		{
			// Clearing first keeps the waits and assertions from matching lines left by an earlier
			// job.
			app.ClearLog();
			app.Answer<ParameterForm>(d => { d.ParamNumber = number; d.ParamIndex = 0; d.ParamType = type; d.ParamValue = value; });
			app.Menu("Node", "Write parameter...");
			app.WaitFor("Function DDCommBusReleaseHandle returned");
			// When the value cannot be converted, an exception line is logged and no
			// WriteParamWait line follows, so waiting for that line would never end.
			if (!app.Log.Contains("Exception received"))
				app.WaitFor("Function DDCommNodeWriteParamWait returned");
		}

		/// <summary>
		/// Node > Read parameter... on the selected node; the value it logged.
		/// </summary>
		static string Read(AppDriver app, ushort number, Param.Type type)
		{
			app.ClearLog();
			app.Answer<ReadParameterForm>(d => { d.ParamNumber = number; d.ParamIndex = 0; d.ParamType = type; });
			app.Menu("Node", "Read parameter...");
			app.WaitFor("Function DDCommNodeReadParamWait returned");
			// Captures the text between "= " and " (0x0)"; when nothing matches, as after a failed
			// read, Groups[1].Value is an empty string.
			return Regex.Match(app.Log, "Parameter " + number + @"\[0\] = (.*) \(0x0\)").Groups[1].Value;
		}

		[Fact]
		public void ReadParameterShowsTheValueOfEachNode()
		{
			using (AppDriver app = new AppDriver().WithNodes())
			{
				app.Select("SIM1", "1");
				// The count of held handles must be the same after the read, so the job has to
				// release every handle it took.
				int held = API.HandlesHeld;
				Assert.Equal("1500", Read(app, 1, Param.Type.UInt32));
				Assert.Contains("has changed status to Completed", app.Log);
				Assert.Equal(held, API.HandlesHeld);
				// Writing 2000 to node 1 leaves node 2 at 1500, so each simulated node keeps its
				// own values.
				Write(app, 1, Param.Type.UInt32, "2000");
				app.Select("SIM1", "2");
				Assert.Equal("1500", Read(app, 1, Param.Type.UInt32));
				app.Select("SIM1", "1");
				Assert.Equal("2000", Read(app, 1, Param.Type.UInt32));
			}
		}

		/// <summary>
		/// The last argument is what the read logs. It differs from the written text where the
		/// value is formatted on the way back, such as True for true, or .000 added to the times.
		/// </summary>
		[Theory]
		[InlineData(1, Param.Type.UnsignedInteger32, "3000", "3000")]
		[InlineData(2, Param.Type.Int16, "-7", "-7")]
		[InlineData(3, Param.Type.Float, "12.25", "12.25")]
		[InlineData(4, Param.Type.Bool, "true", "True")]
		[InlineData(5, Param.Type.Int8, "-100", "-100")]
		[InlineData(6, Param.Type.Int32, "-123456", "-123456")]
		[InlineData(7, Param.Type.UInt8, "201", "201")]
		[InlineData(8, Param.Type.UInt16, "230", "230")]
		[InlineData(9, Param.Type.String, "Pump 3", "Pump 3")]
		[InlineData(10, Param.Type.Bytes, "1F 2A", "1F 2A")]
		[InlineData(11, Param.Type.Time, "2026-12-14 13:05:00", "2026-12-14 13:05:00.000")]
		[InlineData(12, Param.Type.DateTime, "2026-12-14 13:05:00", "2026-12-14 13:05:00.000")]
		[InlineData(13, Param.Type.TimeOfDay, "13:05:00:250", "13:05:00:250")]
		[InlineData(14, Param.Type.TimeDiff, "5 1500", "5 1500")]
		[InlineData(15, Param.Type.TimeDiffWithDate, "2 30", "2 30")]
		[InlineData(16, Param.Type.N2, "100", "100")]
		[InlineData(17, Param.Type.N4, "70000", "70000")]
		[InlineData(18, Param.Type.V2, "9", "9")]
		[InlineData(19, Param.Type.Byte, "255", "255")]
		[InlineData(20, Param.Type.Word, "65535", "65535")]
		[InlineData(21, Param.Type.DWord, "4000000000", "4000000000")]
		public void WriteParameterWritesEachTypeAsALaterReadShowsIt(ushort number, Param.Type type, string text, string readBack)
		{
			using (AppDriver app = new AppDriver().WithNodes())
			{
				app.Select("SIM2", "7");
				Write(app, number, type, text);
				Assert.Contains("Function DDCommNodeWriteParamWait returned 0x0 (0x0)", app.Log);
				Assert.Equal(readBack, Read(app, number, type));
			}
		}

		[Fact]
		public void WriteParameterRefusesWhatTheDriveOrTheTypeDoesNotTake()
		{
			using (AppDriver app = new AppDriver().WithNodes())
			{
				app.Select("SIM1", "1");
				// The text fast cannot be converted to UInt32, so an exception is logged. The next
				// writes use a wrong type, a value one above 3000 and an unknown parameter, and
				// each logs its own return code.
				Write(app, 1, Param.Type.UInt32, "fast");
				Assert.Contains("Exception received: ", app.Log);
				Write(app, 1, Param.Type.Int16, "10");
				Assert.Contains("Function DDCommNodeWriteParamWait returned 0x80000007", app.Log);
				Write(app, 1, Param.Type.UInt32, "3001");
				Assert.Contains("Function DDCommNodeWriteParamWait returned 0x80000008", app.Log);
				Write(app, 99, Param.Type.UInt32, "1");
				Assert.Contains("Function DDCommNodeWriteParamWait returned 0x80000003", app.Log);
				Read(app, 1, Param.Type.Int16);
				Assert.Contains("Function DDCommNodeReadParamWait returned 0x80000007", app.Log);
				// After all the refused writes, parameter 1 still reads 1500.
				Assert.Equal("1500", Read(app, 1, Param.Type.UInt32));
			}
		}

		[Fact]
		public void ReadParameterStopsAtABusItCannotGet()
		{
			using (AppDriver app = new AppDriver().WithNodes())
			{
				app.Select("SIM1", "1");
				// Terminating makes the following bus handle call fail.
				app.Menu("Simple tests", "Terminate DDComm");
				app.Answer<ReadParameterForm>(d => { });
				app.Menu("Node", "Read parameter...");
				app.WaitFor("Function DDCommBusGetHandle(SIM1) returned 0x80000001");
				// Pauses and pumps messages so that any later step of the job would reach the log
				// before the log is checked for a node open call.
				System.Threading.Thread.Sleep(200);
				System.Windows.Forms.Application.DoEvents();
				Assert.DoesNotContain("DDCommNodeOpen", app.Log);
			}
		}

		[Fact]
		public void ParameterNumberAndIndexMustBeNumbersFrom0To65535()
		{
			using (AppDriver app = new AppDriver().WithNodes())
			{
				app.Select("SIM1", "1");
				bool[] valid = null, validInfo = null;
				bool validIndex = true;
				// Empty text, non-numeric text and 70000, which is above 65535, all fail
				// validation, while 12 passes. Both dialogs are answered with Cancel, so no read
				// runs.
				app.Answer<ReadParameterForm>(d =>
				{
					valid = new string[] { "", "abc", "70000", "12" }
						.Select(text => { d.Controls.Find("textParamNumber", false)[0].Text = text; return d.ValidateChildren(); }).ToArray();
					d.Controls.Find("textParamIndex", false)[0].Text = "abc";
					validIndex = d.ValidateChildren();
				}, System.Windows.Forms.DialogResult.Cancel);
				app.Menu("Node", "Read parameter...");
				app.Answer<DlgParamDescription>(d => validInfo = new string[] { "", "abc", "70000", "12" }
					.Select(text => { d.Controls.OfType<System.Windows.Forms.TextBox>().Single().Text = text; return d.ValidateChildren(); }).ToArray(),
					System.Windows.Forms.DialogResult.Cancel);
				app.Menu("Node", "Read parameter information...");

				Assert.Equal(new bool[] { false, false, false, true }, valid);
				Assert.False(validIndex);
				Assert.Equal(new bool[] { false, false, false, true }, validInfo);
			}
		}

		[Fact]
		public void NodeJobsWithoutASelectedNodeSaySo()
		{
			using (AppDriver app = new AppDriver().WithNodes())
			{
				string[] jobs = { "Read parameter...", "Write parameter...", "Read parameter information...", "Get file directory",
					"Get file...", "Refresh and get PCD data", "Get PCD data" };
				// A bus without a node gives No node selected for each of the seven jobs, and no
				// selection at all gives No bus selected.
				app.Select("SIM1");
				foreach (string job in jobs)
					app.Menu("Node", job);
				app.Select();
				foreach (string job in jobs)
					app.Menu("Node", job);

				string[] lines = app.LogLines();
				Assert.Equal(7, lines.Count(l => l == "No node selected"));
				Assert.Equal(7, lines.Count(l => l == "No bus selected"));
			}
		}

		[Fact]
		public void ReadParameterInformationPrintsEachAttributeTheRowHas()
		{
			using (AppDriver app = new AppDriver().WithNodes())
			{
				app.Select("SIM1", "2");
				// Clears the log, reads the information for one parameter and returns the log once
				// the completion line appears.
				Func<ushort, string> info = number =>
				{
					app.ClearLog();
					app.Answer<DlgParamDescription>(d => d.ParamNumber = number);
					app.Menu("Node", "Read parameter information...");
					app.WaitFor("has been completed with completion code");
					return app.Log;
				};

				string log = info(1);
				foreach (string line in new string[] { "Param type = UInt32, param flags = 0001", "No. of array elements = 1",
					"Size = 4; units = Speed", "Name = Motor speed", "Description = Nominal motor speed in RPM", "Lower limit = 0",
					"Upper limit = 3000", "Extra info = 00FF", "Def value: 0x00 0x00 0x05 0xDC " })
					Assert.Contains(line + " (0x0)", log);

				// Parameter 22 has three elements and no extra info line, and parameter 5 has no
				// name or limit lines, so only the attributes a row has are printed.
				log = info(22);
				Assert.Contains("No. of array elements = 3", log);
				Assert.DoesNotContain("Extra info", log);

				log = info(5);
				Assert.Contains("Def value: 0xFB ", log);
				Assert.DoesNotContain("Name =", log);
				Assert.DoesNotContain("limit", log);

				// Parameter 99 is not on the node, so only the return code appears and no
				// attributes follow.
				log = info(99);
				Assert.Contains("DDCommNodeReadParamInfoAsync has completed with code: returned 0x80000003", log);
				Assert.DoesNotContain("Param type", log);
			}
		}

		[Fact]
		public void GetFileDirectoryListsEachFileOfTheNode()
		{
			using (AppDriver app = new AppDriver().WithNodes())
			{
				app.Select("SIM2", "7");
				app.Menu("Node", "Get file directory");
				app.WaitFor("has been completed with completion code = 0x0");
				// The expected byte counts are the lengths of the same-named files under
				// drivefiles, taking the name as the text before the first space.
				foreach (string line in new string[] { "drive.cfg ({0} bytes, type=101)", "errors.log ({0} bytes, type=200)", "firmware.inf ({0} bytes, type=300)" })
					Assert.Contains(String.Format(line, new FileInfo(Beside("drivefiles", line.Split(' ')[0])).Length), app.Log);
			}
		}

		[Fact]
		public void GetFileCopiesTheNodesFileToTheDestinationFolder()
		{
			// A fresh folder under the temp path, which the finally block deletes with its
			// contents whatever the outcome.
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(folder);
			try
			{
				using (AppDriver app = new AppDriver().WithNodes())
				{
					app.Select("SIM1", "2");
					// The saved file is named from the bus, node and file number, and its bytes
					// must equal errors.log. File 9 does not exist and gives an error code
					// instead.
					app.Answer<DlgFileName>(d => { d.FileNumber = "2"; d.DestinationFolder = folder; });
					app.Menu("Node", "Get file...");
					app.WaitFor("File received. It was saved as " + folder + @"\SIM1.2.2");
					app.WaitFor("Function DDCommNodeReadFileAsyncW returned 0x0");
					Assert.Contains("in progress (100%)", app.Log);
					Assert.Equal(File.ReadAllBytes(Beside("drivefiles", "errors.log")), File.ReadAllBytes(folder + @"\SIM1.2.2"));

					app.Answer<DlgFileName>(d => d.FileNumber = "9");
					app.Menu("Node", "Get file...");
					app.WaitFor("Function DDCommNodeReadFileAsyncW returned 0x80000003");
				}
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void RefreshAndGetPCDDataShowsTheCurrentValues()
		{
			using (AppDriver app = new AppDriver().WithNodes())
			{
				app.Select("SIM1", "1");
				app.Menu("Node", "Refresh and get PCD data");
				app.WaitFor("has been completed with completion code");
				// 0x5DC is 1500, the starting value of parameter 1, and only three words are
				// logged.
				Assert.Contains("pcdWord[0]=0x5DC, age = ", app.Log);
				Assert.Contains("pcdWord[1]=0xFFD8, age = ", app.Log);
				Assert.Contains("pcdWord[2]=0x424A0000, age = ", app.Log);
				Assert.DoesNotContain("pcdWord[3]", app.Log);

				// After 2000 is written to parameter 1, a new refresh shows 0x7D0, which is 2000.
				Write(app, 1, Param.Type.UInt32, "2000");
				app.ClearLog();
				app.Menu("Node", "Refresh and get PCD data");
				app.WaitFor("has been completed with completion code");
				Assert.Contains("pcdWord[0]=0x7D0, age = ", app.Log);
			}
		}

		[Fact]
		public void GetPCDDataShowsTheLastRefreshWithItsAge()
		{
			using (AppDriver app = new AppDriver().WithNodes())
			{
				app.Select("SIM2", "7");
				// Before any refresh, word 0 cannot be read and no value line is logged.
				app.Menu("Node", "Get PCD data");
				Assert.Contains("DDCommNodeGetPCDWord(0) returned 80000006", app.Log);
				Assert.DoesNotContain("PCDWord 0:", app.Log);

				app.Menu("Node", "Refresh and get PCD data");
				app.WaitFor("has been completed with completion code");
				// Each call reads the PCD data again and parses the age of word 0, and word 3 is
				// expected to fail every time.
				Func<int> age = () =>
				{
					app.ClearLog();
					app.Menu("Node", "Get PCD data");
					Assert.Contains("DDCommNodeGetPCDWord(3) returned 80000008", app.Log);
					return int.Parse(Regex.Match(app.Log, @"PCDWord 0: 0x5DC \[age = (\d+) msec\]").Groups[1].Value);
				};
				int first = age();
				// After a 50 ms pause, the age must have grown by at least that much.
				System.Threading.Thread.Sleep(50);
				Assert.True(age() >= first + 50);
			}
		}

		[Fact]
		public void DriveFileDirectoryReadsRecordsUntilAZeroLengthOrTheEnd()
		{
			string file = Path.GetTempFileName();
			try
			{
				// The first buffer is expected to give two records, the second of them with an
				// empty name, and the second buffer is expected to give one.
				File.WriteAllBytes(file, new byte[] {
					12, 0x01, 0x02, 0x00, 0x03, 0x00, 0x01, 0x02, 0x03, (byte)'a', (byte)'.', (byte)'b',
					9, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
					0, 9, 0, 0, 0, 0, 0, 0, 0, 0 });
				DriveFileDirectory directory = new DriveFileDirectory(file);
				Assert.Equal(2, directory.NumFiles);
				Assert.Equal(new object[] { "a.b", 0x102, 3, 0x10203u }, new object[] { directory.GetFile(0).FileName,
					directory.GetFile(0).FileType, directory.GetFile(0).FileVersion, directory.GetFile(0).FileSize });
				Assert.Equal("", directory.GetFile(1).FileName);

				File.WriteAllBytes(file, new byte[] { 9, 0, 0, 0, 0, 0, 0, 0, 0, 20, 1, 2 });
				Assert.Equal(1, new DriveFileDirectory(file).NumFiles);
			}
			finally
			{
				// The temp file is removed whether or not the assertions pass.
				File.Delete(file);
			}
		}
	}
}
