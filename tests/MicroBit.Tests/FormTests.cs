/*
 * xUnit tests drive MainForm and Parcours by setting private fields, invoking private methods and
 * performing clicks. Serial tests start a shell stub that creates "COM3" in the working folder and
 * logs each received line to robot.log. StopRobot waits for that log and ends the stub.
 * AnswerDialogs answers modal windows from a timer while the triggering action blocks. Tests that
 * change the settings file restore its shipped text afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MicroBit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MicroBit.Tests
{
    public class FormTests
    {
        static T Get<T>(object form, string name)
        {
            // Reads a private instance field by name; a wrong name makes GetField return null and
            // the call throw.
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static object Call(object form, string name, params object[] args)
        {
            // Invokes a private instance method; the name must not be overloaded, or GetMethod
            // throws.
            return form.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        static void Click(Form form, string button)
        {
            Get<Button>(form, button).PerformClick();
        }

        // Starts stubs/robot.sh in the working folder (the test output folder): COM3 there, logging to robot.log.
        static Process StartRobot()
        {
            // Removing the old log lets StopRobot count only this test's lines.
            File.Delete("robot.log");
            Process robot = Process.Start("sh", "../../../../../stubs/robot.sh .");
            // Polls every 20 ms with no time limit until the stub has created its port.
            while (!File.Exists("COM3"))
                Thread.Sleep(20);
            return robot;
        }

        // Waits until the robot has received that many lines, ends it and returns what it received.
        static string StopRobot(Process robot, int lines)
        {
            for (int i = 0; i < 500 && (!File.Exists("robot.log") || File.ReadAllLines("robot.log").Length < lines); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // The stub is killed by id and awaited, so the log is complete before it is read.
            Process.Start("kill", robot.Id.ToString()).WaitForExit();
            robot.WaitForExit();
            return File.ReadAllText("robot.log");
        }

        [Fact]
        public void MainWindowOpensWithShippedSettings()
        {
            using (MainForm main = new MainForm())
            {
                main.Show();
                // Expected text follows GetCmdLine's field order for indexes 0, 4 and 8, the
                // buttons labelled 1, 5 and 9.
                Assert.Equal("-50;50;250;16776960;0", MainForm.GetCmdLine(0));
                Assert.Equal("0;0;0;16711680;16711680", MainForm.GetCmdLine(4));
                Assert.Equal("-50;50;500;255;0", MainForm.GetCmdLine(8));
            }
        }

        [Fact]
        public void EditedSettingIsUsedAndKeptForTheNextWindow()
        {
            // Closing the form below saves the edit, so the shipped text is kept to restore in
            // finally.
            string shipped = File.ReadAllText("CuteBotSettings.xml");
            try
            {
                MainForm main = new MainForm();
                main.Show();
                // Setting the index raises SelectedIndexChanged, which puts fnSettings[2] in the
                // grid.
                Get<ComboBox>(main, "imageCombo1").SelectedIndex = 2;
                PropertyGrid grid = Get<PropertyGrid>(main, "propertyGrid1");
                // Sets lE the way the grid's own editor does; the decimal 35 appears as "35" in
                // the command line.
                TypeDescriptor.GetProperties(grid.SelectedObject)["lE"].SetValue(grid.SelectedObject, 35m);
                Assert.Equal("35;-50;250;0;16776960", MainForm.GetCmdLine(2));
                // Closing serializes the list; the next constructor reads it back from the file.
                main.Close();

                using (MainForm next = new MainForm())
                    Assert.Equal("35;-50;250;0;16776960", MainForm.GetCmdLine(2));
            }
            finally
            {
                File.WriteAllText("CuteBotSettings.xml", shipped);
            }
        }

        [Fact]
        public void DriveClicksRecordMovesWithThePauseBetweenThem()
        {
            using (MainForm main = new MainForm())
            {
                main.Show();
                // button2 is index 1 and button8 index 7. The first duration becomes the measured
                // gap of at least 300 ms, while the second keeps its configured 1000.
                Click(main, "button2");
                Thread.Sleep(300);
                Click(main, "button8");

                Assert.Equal(2, main.Moves.Count);
                Assert.Equal(1, main.Moves[0].step);
                Assert.InRange(main.Moves[0].duration, 300, 999);
                Assert.Equal(7, main.Moves[1].step);
                Assert.Equal(1000, main.Moves[1].duration);
            }
        }

        [Fact]
        public void ParcoursButtonOpensTheRecordedMoves()
        {
            using (MainForm main = new MainForm())
            {
                main.Show();
                Click(main, "button1");
                Click(main, "button9");
                Click(main, "buttonParcours");

                Parcours parcours = (Parcours)Application.OpenForms["Parcours"];
                DataGridView grid = Get<DataGridView>(parcours, "dataGridView1");
                Assert.Equal(3, grid.Rows.Count);
                // Row 1 should show button9's label, its five command values and 500 as the
                // duration; row 0 shows label "1" and 250.
                string[] expected = { "9", "-50", "50", "500", "255", "0", "500" };
                for (int i = 0; i < 7; i++)
                    Assert.Equal(expected[i], grid[i, 1].Value);
                Assert.Equal("1", grid[0, 0].Value);
                Assert.Equal("250", grid[3, 0].Value);
                parcours.Close();
            }
        }

        [Fact]
        public void DriveButtonSendsItsFunctionToTheRobot()
        {
            Process robot = StartRobot();
            using (MainForm main = new MainForm())
            {
                main.Show();
                Click(main, "button4");
                // One line: index 3's command, which is button4's, plus the newline WriteLine
                // appends.
                Assert.Equal(MainForm.GetCmdLine(3) + "\n", StopRobot(robot, 1));
            }
        }

        [Fact]
        public void AusfuehrenSendsEachRowInOrder()
        {
            Process robot = StartRobot();
            using (Parcours parcours = new Parcours(new MainForm()))
            {
                parcours.Show();
                DataGridView grid = Get<DataGridView>(parcours, "dataGridView1");
                grid.Rows.Add("2", "60", "60", "1000", "65280", "65280", "10");
                grid.Rows.Add("5", "0", "0", "0", "16711680", "16711680", "10");
                Click(parcours, "buttonExec");
                // Columns 1 to 5 of each row reach the robot joined by ';', in row order.
                Assert.Equal("60;60;1000;65280;65280\n0;0;0;16711680;16711680\n", StopRobot(robot, 2));

                // Play(null) must open exactly one modal window, answered with OK.
                Assert.Equal(1, AnswerDialogs(() => parcours.Play(null), true));
            }
        }

        [Fact]
        public void ClosingParcoursClosesItsPort()
        {
            Process robot = StartRobot();
            Parcours parcours = new Parcours(new MainForm());
            parcours.Show();
            System.IO.Ports.SerialPort port = Get<System.IO.Ports.SerialPort>(parcours, "serialPort2");
            port.Open();
            parcours.Close();
            // The test opens the form's own port directly and expects closing the form to close
            // it.
            Assert.False(port.IsOpen);
            StopRobot(robot, 0);
        }

        [Fact]
        public void ChoosingAFunctionFillsOnlyAnEmptyRow()
        {
            using (Parcours parcours = new Parcours(new MainForm()))
            {
                parcours.Show();
                DataGridView grid = Get<DataGridView>(parcours, "dataGridView1");
                grid.Rows.Add();
                // Choosing "6" in an empty row copies index 5's five values into columns 1 to 5;
                // choosing "8" afterwards leaves them unchanged.
                grid[0, 0].Value = "6";
                string[] expected = { "60", "20", "1000", "0", "16776960" };
                for (int i = 0; i < 5; i++)
                    Assert.Equal(expected[i], grid[i + 1, 0].Value);

                grid[0, 0].Value = "8";
                Assert.Equal("60", grid[1, 0].Value);
            }
        }

        [Fact]
        public void SavedParcoursReadsBackTheSame()
        {
            using (Parcours parcours = new Parcours(new MainForm()))
            {
                Parcours.command c = new Parcours.command();
                c.cmd = "3";
                c.LeftEngine = "50";
                c.RightEngine = "-50";
                c.timeout = "250";
                c.LeftRGB = "0";
                c.RightRGB = "16776960";
                c.duration = "400";
                List<Parcours.command> commands = new List<Parcours.command> { c, new Parcours.command() };

                // Round trip through the private save and read methods, including an all-default
                // command.
                Call(parcours, "saveParcours", commands, "parcours.xml");
                Assert.Equal(commands, (List<Parcours.command>)Call(parcours, "readParcours", "parcours.xml"));

                parcours.Show();
                DataGridView grid = Get<DataGridView>(parcours, "dataGridView1");
                grid.Rows.Add(null, null, null, null, null, null, null, "unsaved");
                // With checkBox1 set, loading with OK keeps the existing commented row first and
                // adds the two loaded rows after it.
                Get<CheckBox>(parcours, "checkBox1").Checked = true;
                Get<OpenFileDialog>(parcours, "openFileDialog1").FileName = Path.GetFullPath("parcours.xml");
                Assert.Equal(1, AnswerDialogs(() => Click(parcours, "buttonLoadSeq"), true));
                Assert.Equal(new object[] { "unsaved", null, null }, Comments(grid));

                // After answering Cancel the grid still holds three data rows.
                Assert.Equal(1, AnswerDialogs(() => Click(parcours, "buttonLoadSeq"), false));
                Assert.Equal(3, grid.Rows.Count - 1);

                File.WriteAllText("other.xml", "<CuteBotSettings />");
                Get<OpenFileDialog>(parcours, "openFileDialog1").FileName = Path.GetFullPath("other.xml");
                // A file with a different root element must bring up two modal windows, both
                // answered with OK.
                Assert.Equal(2, AnswerDialogs(() => Click(parcours, "buttonLoadSeq"), true));
            }
        }

        [Fact]
        public void RowButtonsInsertDeleteAndClear()
        {
            using (Parcours parcours = new Parcours(new MainForm()))
            {
                parcours.Show();
                DataGridView grid = Get<DataGridView>(parcours, "dataGridView1");
                foreach (string comment in new[] { "a", "b", "c" })
                    grid.Rows.Add(null, null, null, null, null, null, null, comment);

                grid.ClearSelection();
                grid.Rows[1].Selected = true;
                // With row 1 selected, a blank row is inserted in front of it.
                Click(parcours, "buttonInsertRow");
                Assert.Equal(new object[] { "a", null, "b", "c" }, Comments(grid));

                grid.ClearSelection();
                grid.Rows[0].Selected = true;
                grid.Rows[2].Selected = true;
                // Deleting rows 0 and 2 of {a, blank, b, c} removes a and b.
                Click(parcours, "buttonEraseRows");
                Assert.Equal(new object[] { null, "c" }, Comments(grid));

                Click(parcours, "buttonErase");
                Assert.Equal(1, grid.Rows.Count);
            }
        }

        // Runs the action, answers each modal window it opens with OK or Cancel, and counts them.
        static int AnswerDialogs(Action action, bool ok)
        {
            int answered = 0;
            // A Forms timer ticks on the UI thread, so it fires only while a message loop runs,
            // such as a modal window's own loop inside action.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                    if (f.Modal)
                    {
                        answered++;
                        if (ok)
                            f.AcceptButton.PerformClick();
                        else
                            f.Close();
                        // At most one window is answered per tick, leaving the loop before the
                        // closed window changes OpenForms.
                        return;
                    }
            };
            timer.Start();
            action();
            timer.Stop();
            return answered;
        }

        static object[] Comments(DataGridView grid)
        {
            // Count - 1 leaves out the grid's trailing row; column 7 holds the comment.
            object[] comments = new object[grid.Rows.Count - 1];
            for (int i = 0; i < comments.Length; i++)
                comments[i] = grid[7, i].Value;
            return comments;
        }
    }
}
