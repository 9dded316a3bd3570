using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Configurator.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void MainWindowOpensWithItsLayoutAndTheDevicesFound()
        {
            using (DongleStandIn dongle = new DongleStandIn(1234))
            using (FormDriver ui = new FormDriver())
            {
                Control[] controls = ui.Form.Controls.Cast<Control>().ToArray();
                // Every top-level control must lie inside the client area and overlap no other
                // control, and a failing control's name becomes the failure message.
                Assert.All(controls, c => Assert.True(ui.Form.ClientRectangle.Contains(c.Bounds), c.Name));
                Assert.All(controls, c => Assert.DoesNotContain(controls, d => d != c && d.Bounds.IntersectsWith(c.Bounds)));
                Assert.Equal(8, ui.Get<TextBox>("txt_Serial4").MaxLength);
                Assert.False(ui.Get<Button>("btn_Commission").Enabled);
                Assert.False(ui.Get<Button>("btn_KeyFile").Enabled);

                ComboBox devices = ui.Get<ComboBox>("cbo_Devices");
                // The list must hold exactly the system's port names in sorted order, with the
                // first entry selected.
                Assert.Equal(SerialPort.GetPortNames().OrderBy(name => name), devices.Items.Cast<string>());
                Assert.Contains(DongleStandIn.Port, devices.Items.Cast<string>());
                Assert.Equal(0, devices.SelectedIndex);
                Assert.True(devices.Enabled);
                Assert.True(ui.Get<Button>("btn_Connect").Enabled);
            }
        }

        [Fact]
        public void SerialBoxesShowGreenPinkOrWhiteAndEnterMovesOn()
        {
            using (FormDriver ui = new FormDriver())
            {
                ui.Type("txt_Serial1", "12345678");
                Assert.Equal(System.Drawing.Color.LightGreen, ui.Get<TextBox>("txt_Serial1").BackColor);
                // Seven digits leave the box white, while eight turned box 1 green; box 2 then
                // holds the same eight digits as box 1 and turns pink.
                ui.Type("txt_Serial2", "1234567");
                Assert.Equal(System.Drawing.Color.White, ui.Get<TextBox>("txt_Serial2").BackColor);
                ui.Type("txt_Serial2", "12345678");
                Assert.Equal(System.Drawing.Color.LightPink, ui.Get<TextBox>("txt_Serial2").BackColor);

                // Setting Text raises no KeyPress, so the handler is called directly with Enter
                // and a null sender.
                ui.Call("txt_Serial2_KeyPress", null, new KeyPressEventArgs('\r'));
                Application.DoEvents();
                Assert.True(ui.Get<TextBox>("txt_Serial3").Focused);

                // Coming back to box 1 starts the entry over.
                ui.Get<TextBox>("txt_Serial1").Focus();
                Application.DoEvents();
                // Joining both texts checks in one assertion that both boxes were cleared.
                Assert.Equal("", ui.Get<TextBox>("txt_Serial1").Text + ui.Get<TextBox>("txt_Serial2").Text);
            }
        }
    }
}
