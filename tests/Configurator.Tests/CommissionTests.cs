using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Configurator.Tests
{
    public class CommissionTests : IDisposable
    {
        /// <summary>
        /// Destination for the changed configuration copies; Dispose deletes it after each test.
        /// </summary>
        private readonly string config = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(config);
        }

        /// <summary>
        /// Fills txt_Serial1 up to txt_SerialN in order, then the PIN; serial boxes past the given
        /// count keep whatever they held.
        /// </summary>
        static void Enter(FormDriver ui, string pin, params string[] serials)
        {
            for (int i = 0; i < serials.Length; i++)
            {
                ui.Type("txt_Serial" + (i + 1), serials[i]);
            }
            ui.Type("txt_Pin", pin);
        }

        [Fact]
        public void OneMeterWithTheConfigurationKeyPairs()
        {
            using (DongleStandIn dongle = new DongleStandIn(1234))
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect();
                ui.Call("LoadConfigFile", ConfigFileTests.Changed(config, "M-Bus_AES_Key", KeyFileTests.Key1));
                Enter(ui, "1234", "12345678");
                ui.Click("btn_Commission");

                // One meter takes the singular wording.
                string success = String.Format(Messages.PairSuccess, 1, Messages.PairSuccessArg1Sing);
                Assert.True(ui.WaitFor(() => ui.Output.Contains(success)), ui.Output + dongle.Log);
                Assert.Equal(7, ui.Get<ProgressBar>("prg_ProgressBar").Value);
                Assert.Contains("clock: " + DateTime.Now.ToString("yyyy-MM-dd"), dongle.Log);
                // GBP 50.00 less (60 + 60) / 12 is 4000; tariffs are in ten-thousandths.
                Assert.Contains("display: target type 0, budget 4000, occupants 2, budget type 1, custom budget 0, " +
                    "water tariff 15000, waste tariff 20000, water SC 60, waste SC 60, currency 0, language 0", dongle.Log);
                Assert.Contains("pair: meter 1, serial 12345678, manufacturer 4304, key " + KeyFileTests.Key1 + ", mode 2, frame format 0", dongle.Log);
            }
        }

        [Fact]
        public void MetersPairFromFourToOneEachWithItsKeyFromTheKeyFile()
        {
            using (KeyFileTests keys = new KeyFileTests())
            using (DongleStandIn dongle = new DongleStandIn(1234))
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect();
                keys.LoadKeys(ui, "secret");
                Enter(ui, "1234", "11111111", "22222222");
                ui.Click("btn_Commission");

                string success = String.Format(Messages.PairSuccess, 2, Messages.PairSuccessArg1Plur);
                Assert.True(ui.WaitFor(() => ui.Output.Contains(success)), ui.Output + dongle.Log);
                string log = dongle.Log;
                int second = log.IndexOf("pair: meter 2, serial 22222222, manufacturer 4304, key " + KeyFileTests.Key2);
                int first = log.IndexOf("pair: meter 1, serial 11111111, manufacturer 4304, key " + KeyFileTests.Key1);
                // Meters are paired from the highest filled box down, so meter 2 is logged before
                // meter 1; "second > 0" also rejects -1, and index 0 holds a "received:" line.
                Assert.True(second > 0 && first > second, log);
                // Only two serial boxes were filled.
                Assert.DoesNotContain("pair: meter 3", log);
            }
        }

        [Fact]
        public void APinThatTheDisplayDoesNotHaveEndsInNoResponse()
        {
            using (DongleStandIn dongle = new DongleStandIn(1234))
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect();
                ui.Call("LoadConfigFile", ConfigFileTests.Changed(config, "M-Bus_AES_Key", KeyFileTests.Key1));
                Enter(ui, "4321", "12345678");
                ui.Click("btn_Commission");

                Assert.True(ui.WaitFor(() => ui.Output.Contains(Messages.PairNoResponse)), ui.Output + dongle.Log);
                ProgressBar bar = ui.Get<ProgressBar>("prg_ProgressBar");
                Assert.Equal(Color.Red, bar.ForeColor);
                Assert.Equal(0, bar.Value);
                Assert.DoesNotContain("display: ", dongle.Log);
            }
        }

        [Fact]
        public void NothingIsSentWhenNotConnectedOrAnInputIsMissingOrRepeated()
        {
            using (DongleStandIn dongle = new DongleStandIn(1234))
            using (FormDriver ui = new FormDriver())
            {
                // Not connected yet, so the first click must stop before any input check.
                ui.Call("LoadConfigFile", ConfigFileTests.Shipped);
                Enter(ui, "1234", "12345678");
                ui.Click("btn_Commission");
                Assert.Contains(Messages.NotConnected, ui.Output);

                ui.Connect();
                ui.Type("txt_Pin", "");
                ui.Click("btn_Commission");
                Assert.Contains(Messages.InputsMissing, ui.Output);

                // A key is now loaded, so the only fault left is the PIN, which has a letter in
                // it.
                ui.Call("LoadConfigFile", ConfigFileTests.Changed(config, "M-Bus_AES_Key", KeyFileTests.Key1));
                ui.Type("txt_Pin", "12a4");
                ui.Click("btn_Commission");
                Assert.Contains(Messages.InputsMissing, ui.Output);

                // 12345678 appears in boxes 1 and 3.
                Enter(ui, "1234", "12345678", "87654321", "12345678");
                ui.Click("btn_Commission");
                Assert.Contains(Messages.MeterDuplicate, ui.Output);

                ui.WaitFor(() => false, 500);
                Assert.DoesNotContain("received: p", dongle.Log);
            }
        }
    }
}
