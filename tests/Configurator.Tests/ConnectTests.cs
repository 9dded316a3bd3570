using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Configurator.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectSendsTandOAndSecondClickCloses()
        {
            using (DongleStandIn dongle = new DongleStandIn(1234))
            using (FormDriver ui = new FormDriver())
            {
                ComboBox devices = ui.Get<ComboBox>("cbo_Devices");
                ui.Connect();
                Assert.Equal(Messages.Disconnect, ui.Get<Button>("btn_Connect").Text);
                Assert.False(devices.Enabled);
                Assert.True(ui.WaitFor(() => dongle.Log.Contains("received: T\n") && dongle.Log.Contains("received: O\n")), dongle.Log);

                ui.Click("btn_Connect");
                Assert.Equal(Messages.Connect, ui.Get<Button>("btn_Connect").Text);
                Assert.True(devices.Enabled);
                Assert.Equal("", ui.Get<string>("connectedDeviceName"));
            }
        }

        [Fact]
        public void DeviceChangeReleasesThePortOnlyWhenTheDeviceHasGone()
        {
            using (DongleStandIn dongle = new DongleStandIn(1234))
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect();
                // The same device-change message is sent twice: first while the port exists, then
                // after it has gone.
                Message deviceChange = Message.Create(ui.Form.Handle, 0x0219, System.IntPtr.Zero, System.IntPtr.Zero);
                ui.Call("WndProc", deviceChange);
                Assert.Equal(DongleStandIn.Port, ui.Get<string>("connectedDeviceName"));

                // Disposing kills socat, which removes the /dev/ttyUSB9 link.
                dongle.Dispose();
                ui.Call("WndProc", deviceChange);
                Assert.Equal("", ui.Get<string>("connectedDeviceName"));
                Assert.Equal("Connect", ui.Get<Button>("btn_Connect").Text);
                // The device list is filled again without the port that has gone.
                Assert.DoesNotContain(DongleStandIn.Port, ui.Get<ComboBox>("cbo_Devices").Items.Cast<string>());
            }
        }
    }
}
