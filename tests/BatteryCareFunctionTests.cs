using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Sony.PELVOVAN.Utility.BCF;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The charge-limit window driven through its own controls; the controller, battery and machine
    /// are the driver stand-in's settings.
    /// </summary>
    [Collection("Windows")]
    public class BatteryCareFunctionTests : IDisposable
    {
        private readonly string m_ecFile = Path.Combine(Path.GetTempPath(), "bcf-ec-" + Guid.NewGuid().ToString("N"));

        public BatteryCareFunctionTests()
        {
            Environment.SetEnvironmentVariable("BCF_EC_FILE", m_ecFile);
            Environment.SetEnvironmentVariable("BCF_MACHINE_ID", "0x4B");
            Environment.SetEnvironmentVariable("BCF_BATTERY_PRESENT", "1");
            Environment.SetEnvironmentVariable("BCF_BATTERY_PERCENT", "40");
            Environment.SetEnvironmentVariable("BCF_AC_ONLINE", "1");
            System.IO.File.WriteAllText(m_ecFile, "17\n");
            string xml;
            DateManager.GetFilePath(out xml);
            System.IO.File.Delete(xml.Replace('\\', '/'));
            StringTable.LoadStringResource();
        }

        public void Dispose()
        {
            System.IO.File.Delete(m_ecFile);
        }

        private static T Control<T>(Form form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Runs the scenario on a UI thread of its own with the window shown; each modal dialog
        /// that opens is handed to answer, and its type name is listed in the returned dialogs.
        /// </summary>
        private static List<string> WithWindow(Action<Form> answer, Action<FormSetting> scenario)
        {
            var dialogs = new List<string>();
            Exception error = null;
            Thread ui = new Thread(() =>
            {
                try
                {
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (s, e) =>
                    {
                        foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                        {
                            dialogs.Add(open.GetType().Name);
                            answer(open);
                        }
                    };
                    timer.Start();
                    FormSetting form = new FormSetting();
                    try
                    {
                        form.Show();
                        Application.DoEvents();
                        scenario(form);
                    }
                    finally
                    {
                        timer.Stop();
                        form.Dispose();
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(60000), "the window hangs");
            if (error != null)
            {
                throw new Exception("on the UI thread", error);
            }
            return dialogs;
        }

        private static Action<Form> Say(DialogResult result)
        {
            return dialog => dialog.DialogResult = result;
        }

        private static void Click(FormSetting form, string name)
        {
            // A click as the user makes it: a check box or radio button changes state, then Click.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Control<Control>(form, name), new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        private int Controller()
        {
            return int.Parse(System.IO.File.ReadAllText(m_ecFile).Trim());
        }

        private static string XmlElement(string name)
        {
            string path;
            DateManager.GetFilePath(out path);
            var document = new System.Xml.XmlDocument();
            document.Load(path.Replace('\\', '/'));
            return document.GetElementsByTagName(name)[0].InnerText;
        }

        private static string Registered()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DateManager.BCF_REG_PATH))
            {
                return (string)key.GetValue(DateManager.BCF_REG_VALUE_SET);
            }
        }

        private void AssertWritten(int command)
        {
            Assert.Equal(command, Controller());
            Assert.Equal(command.ToString(), XmlElement("Data"));
            Assert.Equal(command.ToString(), Registered());
        }

        [Fact]
        public void ApplyWritesEachModeToTheControllerTheXmlAndTheRegistry()
        {
            var dialogs = WithWindow(Say(DialogResult.Yes), form =>
            {
                Click(form, "radioButtonBCFSuperModo");
                Assert.True(Control<Button>(form, "buttonApply").Enabled);
                Click(form, "buttonApply");
                AssertWritten(0x21);
                Assert.False(Control<Button>(form, "buttonApply").Enabled);

                Click(form, "radioButtonBCFMode");
                Click(form, "buttonApply");
                AssertWritten(0x11);

                Click(form, "radioButtonBCFAdvanceMode");
                Control<ComboBox>(form, "comboBoxBCFAdvance").SelectedIndex = 2;
                Click(form, "buttonApply");
                AssertWritten(0x01 | 0x02 | 0x30 | 0x80);

                // Off keeps only the enable bit, cleared.
                Click(form, "checkBoxBCFEnable");
                Click(form, "buttonApply");
                AssertWritten(0);
            });
            Assert.Equal(new[] { "MessageBoxForm" }, dialogs);
        }

        [Fact]
        public void AdvancedModeAsksFirstAndWritesNothingWhenDeclined()
        {
            var dialogs = WithWindow(Say(DialogResult.No), form =>
            {
                Click(form, "radioButtonBCFAdvanceMode");
                Click(form, "buttonApply");
                Assert.Equal(17, Controller());
                Assert.True(Control<RadioButton>(form, "radioButtonBCFMode").Checked);
            });
            Assert.Equal(new[] { "MessageBoxForm" }, dialogs);
        }

        [Fact]
        public void AboveTheLimitOnAcTheConfirmationShowsUntilItsBoxIsTicked()
        {
            Environment.SetEnvironmentVariable("BCF_BATTERY_PERCENT", "90");
            var dialogs = WithWindow(dialog =>
            {
                Control<CheckBox>(dialog, "checkBoxConfirm").Checked = true;
                Control<Button>(dialog, "buttonOK").PerformClick();
            }, form =>
            {
                Click(form, "radioButtonBCFSuperModo");
                Click(form, "buttonApply");
                Assert.Equal("0", XmlElement("ConfirmFlag"));
                AssertWritten(0x21);

                Click(form, "radioButtonBCFMode");
                Click(form, "buttonApply");
                AssertWritten(0x11);
            });
            Assert.Equal(new[] { "ConfirmForm" }, dialogs);
        }

        [Fact]
        public void DefaultFromTheOffStateShowsTheXmlDefaultToApply()
        {
            WithWindow(Say(DialogResult.Yes), form =>
            {
                Click(form, "checkBoxBCFEnable");
                Click(form, "buttonApply");
                AssertWritten(0);
                Click(form, "buttonDefaul");
                Assert.True(Control<RadioButton>(form, "radioButtonBCFMode").Checked);
                foreach (string mode in new[] { "radioButtonBCFMode", "radioButtonBCFSuperModo", "radioButtonBCFAdvanceMode" })
                {
                    Assert.True(Control<RadioButton>(form, mode).Enabled, mode);
                }
                Click(form, "buttonApply");
                AssertWritten(int.Parse(XmlElement("Default")));
            });
        }

        [Fact]
        public void TickingTheBoxOverAStoredOffStateWithTheSameModeCanBeApplied()
        {
            new XmlData().BCFModeData = 0x10;
            System.IO.File.WriteAllText(m_ecFile, "16\n");
            WithWindow(Say(DialogResult.Yes), form =>
            {
                Click(form, "checkBoxBCFEnable");
                Assert.True(Control<RadioButton>(form, "radioButtonBCFMode").Checked);
                Assert.True(Control<Button>(form, "buttonApply").Enabled);
                Click(form, "buttonApply");
                AssertWritten(0x11);
            });
        }

        [Fact]
        public void AResumeWithANewBatteryShowsTheStoredMode()
        {
            new XmlData().BCFModeData = 0x21;
            Environment.SetEnvironmentVariable("BCF_BATTERY_PRESENT", "0");
            WithWindow(Say(DialogResult.Yes), form =>
            {
                Environment.SetEnvironmentVariable("BCF_BATTERY_PRESENT", "1");
                // WM_POWERBROADCAST with PBT_APMRESUMESUSPEND, as the system sends it on waking.
                object[] message = { Message.Create(form.Handle, 536, (IntPtr)7, IntPtr.Zero) };
                typeof(FormSetting).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, message);
                Assert.True(Control<CheckBox>(form, "checkBoxBCFEnable").Checked);
                Assert.True(Control<RadioButton>(form, "radioButtonBCFSuperModo").Checked);
                Assert.False(Control<Button>(form, "buttonApply").Enabled);
            });
        }

        [Fact]
        public void ARegistryKeyThatCannotBeCreatedIsReportedAsAFailedWrite()
        {
            // The key is missing and a file stands where its folder in Mono's registry store goes.
            string store = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")
                ?? Path.Combine(Path.GetDirectoryName(System.Runtime.InteropServices.RuntimeEnvironment.SystemConfigurationFile), "..", "registry");
            string blocked = Path.Combine(store, "LocalMachine", "software", "sony corporation");
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Sony Corporation", false);
            Directory.CreateDirectory(Path.GetDirectoryName(blocked));
            System.IO.File.WriteAllText(blocked, "");
            try
            {
                var dialogs = WithWindow(Say(DialogResult.OK), form =>
                {
                    Click(form, "radioButtonBCFSuperModo");
                    Click(form, "buttonApply");
                    Assert.True(Control<Button>(form, "buttonApply").Enabled);
                });
                Assert.Equal(new[] { "MessageBoxForm" }, dialogs);
            }
            finally
            {
                System.IO.File.Delete(blocked);
            }
        }

        [Fact]
        public void ClosingWithAnUnappliedChangeAsks()
        {
            var dialogs = WithWindow(Say(DialogResult.No), form =>
            {
                Click(form, "radioButtonBCFSuperModo");
                form.Close();
                Application.DoEvents();
                Assert.True(form.Visible);
                Assert.Equal(17, Controller());
            });
            Assert.Equal(new[] { "MessageBoxForm" }, dialogs);
        }

        [Theory]
        [InlineData("BCF_MACHINE_ID", "0x10")]
        [InlineData("BCF_BATTERY_PRESENT", "0")]
        public void AnUnsupportedMachineOrNoBatteryLocksTheForm(string setting, string value)
        {
            Environment.SetEnvironmentVariable(setting, value);
            WithWindow(Say(DialogResult.Yes), form =>
            {
                Assert.False(Control<CheckBox>(form, "checkBoxBCFEnable").Enabled);
                Assert.False(Control<RadioButton>(form, "radioButtonBCFSuperModo").Enabled);
                Assert.False(Control<Button>(form, "buttonApply").Enabled);
                Assert.False(Control<Button>(form, "buttonDefaul").Enabled);
                Assert.Equal(setting == "BCF_BATTERY_PRESENT", Control<RadioButton>(form, "radioButtonNoBattery").Visible);
            });
        }

        [Fact]
        public void ASecondStartHandsOverAndEnds()
        {
            bool first;
            using (Mutex running = new Mutex(true, "{3566D30C-9791-4e5e-B5FC-60D589D6E4A3}", out first))
            {
                Assert.True(first);
                Thread second = new Thread(() => typeof(FormSetting).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
                second.Start();
                Assert.True(second.Join(10000), "the second start did not end");
            }
        }

        [Fact]
        public void CommandBitsAndTheStopChargeRule()
        {
            BCFReaderCommand command = new BCFReaderCommand();
            command.Enable = true;
            command.ModeStatus = BCFReaderCommand.BCFMode.Mode050;
            command.ModeStatus = BCFReaderCommand.BCFMode.Mode080;
            Assert.Equal(0x11, command.Command);
            command.BCFAdvanceEnable = true;
            command.AdvanceModeStatus = BCFReaderCommand.BCFMode.Mode050;
            Assert.Equal(0x93, command.Command);
            command.Enable = false;
            command.BCFAdvanceEnable = false;
            Assert.Equal(0x90, command.Command);
            Assert.Equal(BCFReaderCommand.BCFMode.Mode080, new BCFReaderCommand { Command = 0x1F }.ModeStatus);

            BCFControl control = new BCFControl(null);
            Environment.SetEnvironmentVariable("BCF_BATTERY_PERCENT", "80");
            Assert.False(control.IsStopChargeUp(0x11));   // at the limit
            Assert.True(control.IsStopChargeUp(0x21));    // above 50 %
            Assert.True(control.IsStopChargeUp(0x93));    // advanced 50 %
            Assert.False(control.IsStopChargeUp(0x23 | 0x40)); // advanced 80 %, plain bits ignored
            Environment.SetEnvironmentVariable("BCF_AC_ONLINE", "0");
            Assert.False(control.IsStopChargeUp(0x21));   // on battery
        }
    }
}
