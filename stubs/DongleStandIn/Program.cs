// Stand-in for the USB radio dongle together with the in-home display that it reaches. Put it on
// a virtual serial port:
//   socat pty,raw,echo=0,link=/dev/ttyUSB0 EXEC:"mono DongleStandIn.exe <display PIN>"
// It reads the program's commands on standard input and writes the dongle's text output on
// standard output. A "p" command that carries the display's PIN is applied and answered with the
// display's reply frame; one with another PIN gets no answer. Standard error logs what arrived
// and what the display applied.
using System;
using System.Linq;

namespace DongleStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: DongleStandIn.exe <display PIN>");
                return 2;
            }
            int displayPin = int.Parse(args[0]);
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                Console.Error.WriteLine("received: " + line);
                // "T" and "O" set the dongle up and need no answer.
                if (line.StartsWith("p ") && line.Length >= 20)
                {
                    Answer(line.Substring(2), displayPin);
                }
            }
            return 0;
        }

        static int Hex(string text, int start, int length)
        {
            return Convert.ToInt32(text.Substring(start, length), 16);
        }

        /// <summary>
        /// Reverses the byte order of a hex string: the program sends serials and keys low byte
        /// first.
        /// </summary>
        static string Reversed(string hex)
        {
            return String.Concat(Enumerable.Range(0, hex.Length / 2).Reverse().Select(i => hex.Substring(2 * i, 2)));
        }

        /// <summary>
        /// command: [Decrypt_Mfr 4][Decrypt_S/N 12][command 2][fields], all hex.
        /// </summary>
        static void Answer(string command, int displayPin)
        {
            string manufacturer = command.Substring(0, 4);
            string code = command.Substring(16, 2).ToUpper();
            string fields = command.Substring(18);
            int pinAt;
            string applied;
            switch (code)
            {
                case "AA":
                    pinAt = 10;
                    applied = String.Format("clock: 20{4:00}-{3:00}-{2:00} {1:00}:{0:00}", Hex(fields, 0, 2),
                        Hex(fields, 2, 2), Hex(fields, 4, 2) + 1, Hex(fields, 6, 2) + 1, Hex(fields, 8, 2));
                    break;
                case "A3":
                    pinAt = 40;
                    applied = String.Format("display: target type {0}, budget {1}, occupants {2}, budget type {3}, " +
                        "custom budget {4}, water tariff {5}, waste tariff {6}, water SC {7}, waste SC {8}, " +
                        "currency {9}, language {10}", Hex(fields, 0, 2), Hex(fields, 2, 4), Hex(fields, 6, 2),
                        Hex(fields, 8, 2), Hex(fields, 10, 4), Hex(fields, 14, 4), Hex(fields, 18, 4),
                        Hex(fields, 22, 4), Hex(fields, 26, 4), Hex(fields, 34, 2), Hex(fields, 38, 2));
                    break;
                case "A0":
                    // The 16 key bytes are left out when the program has no key to send.
                    int keyLength = fields.Length >= 64 ? 32 : 0;
                    pinAt = 22 + keyLength;
                    applied = String.Format("pair: meter {0}, serial {1}, manufacturer {2}, key {3}, mode {4}, frame format {5}",
                        Hex(fields, pinAt - 2, 2) + 1, Reversed(fields.Substring(0, 8)), fields.Substring(12, 4),
                        keyLength > 0 ? Reversed(fields.Substring(16, 32)) : "none", Hex(fields, pinAt - 6, 2),
                        Hex(fields, pinAt - 4, 2));
                    break;
                default:
                    Console.Error.WriteLine("unknown command " + code);
                    return;
            }
            int pin = Hex(fields, pinAt, 4);
            if (pin != displayPin)
            {
                Console.Error.WriteLine("PIN {0} is not the display's: no answer", pin);
                return;
            }
            Console.Error.WriteLine(applied);
            Console.Out.Write(" Timestamp: {0:yyyy-MM-dd HH:mm:ss.fff}\r\n", DateTime.Now);
            Console.Out.Write("C: 08  M: {0} {1}  A: 55 55 55 55 55 55  CI: a8\r\n", manufacturer.Substring(0, 2), manufacturer.Substring(2, 2));
            Console.Out.Write("Data: {0:x2} {1:x2} {2}\r\n", pin >> 8, pin & 0xFF, code.ToLower());
            Console.Out.Flush();
        }
    }
}
