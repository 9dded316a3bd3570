using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Configurator.Tests
{
    public class KeyFileTests : IDisposable
    {
        public const string Key1 = "00112233445566778899aabbccddeeff";
        public const string Key2 = "0f1e2d3c4b5a69788796a5b4c3d2e1f0";
        public readonly string KemFile = Path.GetTempFileName() + ".kem";

        public KeyFileTests()
        {
            // Serials and keys alternate, so meter 11111111 gets Key1 and meter 22222222 gets
            // Key2.
            WriteKem(KemFile, "secret", "11111111", Key1, "22222222", Key2);
        }

        public void Dispose()
        {
            File.Delete(KemFile);
        }

        /// <summary>
        /// Writes a .kem file: the meter list, AES-128-CBC encrypted with the password's bytes as
        /// key and IV, in an XML-Encryption envelope.
        /// </summary>
        static void WriteKem(string path, string password, params string[] serialsAndKeys)
        {
            StringBuilder meters = new StringBuilder("<Meters>");
            // The loop steps by two, taking a serial and then its key, so the argument count must
            // be even or the last read runs past the array.
            for (int i = 0; i < serialsAndKeys.Length; i += 2)
            {
                meters.AppendFormat("<Meter><SerialNo>{0}</SerialNo><DEK>{1}</DEK></Meter>", serialsAndKeys[i], serialsAndKeys[i + 1]);
            }
            byte[] plain = Encoding.UTF8.GetBytes(meters.Append("</Meters>").ToString());
            // The password's bytes fill the 16-byte key from the start and the rest stays zero:
            // "secret" gives 6 bytes followed by 10 zeros, and a password over 16 UTF-8 bytes
            // makes CopyTo throw.
            byte[] key = new byte[16];
            Encoding.UTF8.GetBytes(password).CopyTo(key, 0);
            using (Aes aes = Aes.Create())
            {
                // The same array is passed as key and IV, and TransformFinalBlock adds the padding
                // that Aes.Create uses by default.
                byte[] cipher = aes.CreateEncryptor(key, key).TransformFinalBlock(plain, 0, plain.Length);
                File.WriteAllText(path, "<EncryptedData xmlns=\"http://www.w3.org/2001/04/xmlenc#\"><CipherData><CipherValue>" +
                    Convert.ToBase64String(cipher) + "</CipherValue></CipherData></EncryptedData>");
            }
        }

        public static Action<Form> Password(string password)
        {
            // The password goes into the first text box found depth-first, and the dialog is
            // confirmed through its AcceptButton, so the dialog must set one.
            return dialog =>
            {
                FormDriver.Find(dialog, c => c is TextBox).Text = password;
                dialog.AcceptButton.PerformClick();
            };
        }

        /// <summary>
        /// Loads the shipped configuration, whose key is UNDEFINED, and then the key file.
        /// </summary>
        internal void LoadKeys(FormDriver ui, string password)
        {
            ui.Call("LoadConfigFile", ConfigFileTests.Shipped);
            // ClickAnswering throws unless both dialogs open in this order.
            ui.ClickAnswering("btn_KeyFile", FormDriver.ChooseFile(KemFile), Password(password));
        }

        [Fact]
        public void KeyFileLoadsItsKeysAndSerialsAreCheckedAgainstThem()
        {
            using (FormDriver ui = new FormDriver())
            {
                LoadKeys(ui, "secret");
                string loaded = String.Format(Messages.KemSuccess, 1, Messages.KemSuccessArg1Sing, 2, Messages.KemSuccessArg3Plur);
                Assert.Contains(loaded, ui.Output);

                // 22222222 has a key in the file and its box turns green, while 33333333 has none
                // and turns pink.
                ui.Type("txt_Serial1", "22222222");
                Assert.Equal(Color.LightGreen, ui.Get<TextBox>("txt_Serial1").BackColor);
                ui.Type("txt_Serial2", "33333333");
                Assert.Equal(Color.LightPink, ui.Get<TextBox>("txt_Serial2").BackColor);

                // A file already loaded is not decrypted again.
                ui.Get<RichTextBox>("rtb_Output").Clear();
                ui.ClickAnswering("btn_KeyFile", FormDriver.ChooseFile(KemFile), Password("secret"));
                Assert.DoesNotContain(loaded, ui.Output);
            }
        }

        [Fact]
        public void WrongPasswordReportsTheFile()
        {
            using (FormDriver ui = new FormDriver())
            {
                LoadKeys(ui, "wrong");
                // The error message is formatted with the file path, and the success line
                // formatted as in the first test must not appear.
                Assert.Contains(String.Format(Messages.KemError, KemFile), ui.Output);
                Assert.DoesNotContain(String.Format(Messages.KemSuccess, 1, Messages.KemSuccessArg1Sing, 2, Messages.KemSuccessArg3Plur), ui.Output);
            }
        }

        [Fact]
        public void CommissionStopsOnAMeterWithoutKey()
        {
            using (DongleStandIn dongle = new DongleStandIn(1234))
            using (FormDriver ui = new FormDriver())
            {
                ui.Connect();
                LoadKeys(ui, "secret");
                ui.Type("txt_Serial1", "11111111");
                ui.Type("txt_Serial2", "33333333");
                ui.Type("txt_Pin", "1234");
                // One serial has no key, so commissioning must report that serial.
                ui.Click("btn_Commission");
                Assert.Contains(String.Format(Messages.MeterMissing, "33333333"), ui.Output);
                ui.WaitFor(() => false, 500);
                Assert.DoesNotContain("received: p", dongle.Log);
            }
        }
    }
}
