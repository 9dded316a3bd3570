/*
 * Tests how configuration files are loaded, checked and edited. Each test loads either the shipped
 * file or a copy of it with one setting changed, and then checks the output box, the buttons and
 * the display parameters that were read. Faults must show in red and leave Commission disabled.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace Configurator.Tests
{
    public class ConfigFileTests : IDisposable
    {
        /// <summary>
        /// The configuration file that the program ships beside its exe.
        /// </summary>
        public static readonly string Shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration Files", "Default.xml");
        /// <summary>
        /// Temp file that holds this test's changed copy; Dispose deletes it.
        /// </summary>
        private readonly string copy = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(copy);
        }

        /// <summary>
        /// A copy of the shipped file with one setting changed, or removed when value is null.
        /// </summary>
        public static string Changed(string file, string setting, string value)
        {
            XmlDocument xml = new XmlDocument();
            // The shipped file is always the source; file is only where the result is written, so
            // earlier changes never build up.
            xml.Load(Shipped);
            // Takes the first element of that name at any depth; a name that isn't there leaves
            // node null, and the next line throws.
            XmlNode node = xml.SelectSingleNode("//" + setting);
            if (value == null)
            {
                node.ParentNode.RemoveChild(node);
            }
            else
            {
                node.InnerText = value;
            }
            xml.Save(file);
            return file;
        }

        [Fact]
        public void ConfigButtonLoadsTheShippedFile()
        {
            using (FormDriver ui = new FormDriver())
            {
                ui.ClickAnswering("btn_CfgFile", FormDriver.ChooseFile(Shipped));
                // After trimming, the output must hold nothing but the success message.
                Assert.Equal(Messages.CfgSuccess, ui.Output.Trim());
                Assert.Equal(Shipped, ui.Get<TextBox>("txt_CfgFile").Text);
                Assert.True(ui.Get<Button>("btn_Commission").Enabled);
                // The shipped key is UNDEFINED, so keys come from key files.
                Assert.True(ui.Get<Button>("btn_KeyFile").Enabled);
            }
        }

        [Theory]
        [InlineData("M-Bus_Mode", null, "XmlMissingNode", "M-Bus_Mode")]
        [InlineData("Display_Language", "French", "CfgFileError", "Display_Language")]
        [InlineData("Display_Occupants", "7", "CfgFileError", "Display_Occupants")]
        [InlineData("Water_Tariff", "6.5536", "XmlTrunc", "Water_Tariff", "65536.0000")]
        [InlineData("Waste_Tariff", "-0.01", "XmlTrunc", "Waste_Tariff", "-100.00")]
        [InlineData("M-Bus_AES_Key", "0x00112233445566778899aabbccddeeff", "CfgFileError", "M-Bus_AES_Key")]
        [InlineData("Display_Monthly_Budget", "9.99", "BudgetError")]
        public void AFaultIsReportedInRedAndLeavesCommissionDisabled(string setting, string value, string message, params object[] args)
        {
            using (FormDriver ui = new FormDriver())
            {
                // Loading a good file first enables Commission, so the later assert shows that the
                // bad load disables it.
                ui.Call("LoadConfigFile", Shipped);
                Assert.True(ui.Get<Button>("btn_Commission").Enabled);

                ui.Call("LoadConfigFile", Changed(copy, setting, value));
                // The expected text is the named resource, formatted with that case's arguments.
                AssertReportedInRed(ui, String.Format(Messages.ResourceManager.GetString(message), args));
                Assert.DoesNotContain(Messages.CfgSuccess, ui.Output);
                Assert.False(ui.Get<Button>("btn_Commission").Enabled);
            }
        }

        [Fact]
        public void BrokenXmlIsReportedAndTheFileNameCleared()
        {
            // The root element is never closed, so the XML parser fails.
            File.WriteAllText(copy, "<Data>");
            using (FormDriver ui = new FormDriver())
            {
                ui.Call("LoadConfigFile", copy);
                // Only the part before {0} is compared, because the rest is filled in from the
                // parse error.
                AssertReportedInRed(ui, Messages.XmlError.Substring(0, Messages.XmlError.IndexOf("{0}")));
                Assert.Equal("", ui.Get<TextBox>("txt_CfgFile").Text);
            }
        }

        /// <summary>
        /// Finds the first place the message appears and selects it to read its colour. The colours
        /// are compared as ARGB values, because Color.Equals also compares names, so a named
        /// Color.Red does not equal the same colour built from ARGB.
        /// </summary>
        static void AssertReportedInRed(FormDriver ui, string message)
        {
            RichTextBox output = ui.Get<RichTextBox>("rtb_Output");
            int at = output.Text.IndexOf(message);
            Assert.True(at >= 0, output.Text);
            output.Select(at, message.Length);
            Assert.Equal(Color.Red.ToArgb(), output.SelectionColor.ToArgb());
        }

        [Fact]
        public void KrnScalesBudgetAndTariffsOtherwise()
        {
            using (FormDriver ui = new FormDriver())
            {
                // With KRN, the tariffs are in hundredths, the budget is in tenths, and no
                // standing charge is deducted.
                ui.Call("LoadConfigFile", Changed(copy, "Display_Currency", "KRN"));
                PairingTool.DisplayParams display = ui.Get<PairingTool.DisplayParams>("ReadDisplayParams");
                // 1.5 and 2.0 in hundredths, 50 in tenths, and no standing charge deducted.
                Assert.Equal(150, display.WaterTariff);
                Assert.Equal(200, display.WasteTariff);
                Assert.Equal(500, display.CostBudget);

                ui.Call("LoadConfigFile", Shipped);
                display = ui.Get<PairingTool.DisplayParams>("ReadDisplayParams");
                // GBP: ten-thousandths, and 50.00 less (60 + 60) / 12 in hundredths.
                Assert.Equal(15000, display.WaterTariff);
                Assert.Equal(4000, display.CostBudget);
            }
        }

        [Fact]
        public void EditSavesTheValueAndReloadsTheFile()
        {
            // The edit saves to the file it was given, so it works on a copy and leaves the
            // shipped file unchanged.
            File.Copy(Shipped, copy, true);
            using (FormDriver ui = new FormDriver())
            {
                ui.Call("LoadConfigFile", copy);
                // The OK click writes each grid value back into its XML node and saves the file;
                // the asserts below show that the form then loads it again.
                ui.ClickAnswering("btn_Config_Edit", dialog =>
                {
                    Assert.IsType<Settings>(dialog);
                    DataGridView grid = (DataGridView)FormDriver.Find(dialog, c => c is DataGridView);
                    grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "Display_Occupants").Cells[1].Value = "5";
                    ((Button)FormDriver.Find(dialog, c => c.Text == "OK")).PerformClick();
                });
                Assert.Contains("<Display_Occupants>5</Display_Occupants>", File.ReadAllText(copy));
                // Reading 5 here shows the reload took in the saved value and passed validation.
                Assert.Equal(5, ui.Get<PairingTool.DisplayParams>("ReadDisplayParams").Occupants);
                Assert.Contains(Messages.CfgSuccess, ui.Output);
            }
        }

        [Fact]
        public void EditWithNoFileLoadedShowsTheNoCfgFileMessage()
        {
            using (FormDriver ui = new FormDriver())
            {
                string shown = null;
                ui.ClickAnswering("btn_Config_Edit", dialog =>
                {
                    // Reads the text of the message box that appeared from its non-public field
                    // msgbox_text, by reflection.
                    shown = dialog.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(dialog) as string;
                    dialog.Close();
                });
                Assert.Equal(Messages.NoCfgFile, shown);
            }
        }
    }
}
