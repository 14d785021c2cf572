using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BLEServer.Tests
{
    // Each test runs its own Form1 as Program does, with its listener on a port of its own; the
    // tests of this class run one at a time, so BLUETOOTH_PORT is read by the right listener.
    public class Form1Tests : IDisposable
    {
        static int lastPort = 47100;
        static readonly Color[] palette = { Color.Red, Color.Lime, Color.Blue, Color.Yellow };
        readonly int port = Interlocked.Increment(ref lastPort);
        readonly Thread ui;
        Form1 form;
        FormWindowState loadedState;

        public Form1Tests()
        {
            Environment.SetEnvironmentVariable("BLUETOOTH_PORT", port.ToString());
            var shown = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                form = new Form1();
                form.Load += (sender, e) => loadedState = form.WindowState;
                form.Shown += (sender, e) => shown.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.WaitOne(10000));
        }

        public void Dispose()
        {
            if (ui.IsAlive)
            {
                form.Invoke((Action)form.Close);
            }
        }

        [Fact]
        public void StartsMinimizedAndListens()
        {
            Assert.Equal(FormWindowState.Minimized, loadedState);
            Assert.Equal(11, Send(new byte[0]).Length);
        }

        [Fact]
        public void AcceptedRequestIsAnsweredAndDrawn()
        {
            byte[] reply = SendTwice(Request(0, 120, 80, 30, 40, 20, 20, Color.Red, Color.Blue));

            Assert.Equal("MBITSP2020", Encoding.ASCII.GetString(reply, 0, 10));
            Assert.Equal(0x06, reply[10]);
            Assert.Equal(new Rectangle(30, 40, 120, 80), form.Invoke((Func<Rectangle>)(() => form.Bounds)));
            Assert.Equal("02", Row(40, 2));
        }

        [Fact]
        public void BadRequestsAreRefusedAndNothingIsDrawn()
        {
            SendTwice(Request(2, 120, 80, 30, 40, 20, 20, Color.Black));
            byte[] good = Request(2, 120, 80, 30, 40, 20, 20, Color.Red);
            byte[] wrongHeader = (byte[])good.Clone();
            wrongHeader[0] = (byte)'X';
            byte[] sizeOverShort = (byte[])good.Clone();
            sizeOverShort[11] = 0x80;

            foreach (byte[] bad in new[] { wrongHeader, good.Take(39).ToArray(), sizeOverShort })
            {
                Assert.Equal(0x18, Send(bad)[10]);
            }
            Assert.Equal("-", Row(40, 1));
        }

        [Fact]
        public void TrayClickShowsTheLastPatternAgainThenHides()
        {
            SendTwice(Request(2, 120, 80, 30, 40, 20, 20, Color.Lime));
            // A repaint clears what was drawn, so only drawing it again brings the pattern back.
            form.Invoke((Action)form.Refresh);

            ClickIcon("OnMouseClick", FormWindowState.Minimized);
            Assert.Equal("1", Row(40, 1));
            Assert.Equal(FormWindowState.Minimized, ClickIcon("OnMouseClick", FormWindowState.Maximized));
        }

        [Fact]
        public void IconDoubleClickQuits()
        {
            ClickIcon("OnMouseDoubleClick", FormWindowState.Normal);
            Assert.True(ui.Join(10000));
        }

        // Each pattern's colour layout in a window of five 20-pixel columns, the last one a
        // partial block at the right edge; '-' is the black drawn before it, left in place.
        [Theory]
        [InlineData(0, 20, "01010", "10101")]
        [InlineData(1, 20, "01230", "32103")]
        [InlineData(3, 20, "01010", "23232")]
        [InlineData(2, 20, "00000", "00000")]
        [InlineData(7, 20, "00000", "00000")]
        [InlineData(0, 0, "-----", "-----")]
        public void PatternLayout(int pattern, int blockWidth, string evenRow, string oddRow)
        {
            SendTwice(Request(2, 90, 40, 30, 40, 20, 20, Color.Black));
            Send(Request(pattern, 90, 40, 30, 40, blockWidth, 20, palette));

            Assert.Equal(evenRow, Row(40, 5));
            Assert.Equal(oddRow, Row(60, 5));
        }

        static byte[] Request(int pattern, int width, int height, int x, int y, int blockWidth, int blockHeight, params Color[] colors)
        {
            byte[] request = new byte[40];
            Encoding.ASCII.GetBytes("MBITSP2020").CopyTo(request, 0);
            request[10] = (byte)pattern;
            int[] fields = { width, height, x, y, blockWidth, blockHeight };
            for (int i = 0; i < fields.Length; i++)
            {
                request[11 + 2 * i] = (byte)(fields[i] >> 8);
                request[12 + 2 * i] = (byte)fields[i];
            }
            for (int i = 0; i < colors.Length; i++)
            {
                request[23 + 3 * i] = colors[i].R;
                request[24 + 3 * i] = colors[i].G;
                request[25 + 3 * i] = colors[i].B;
            }
            return request;
        }

        // Sends a request as a client would and reads the reply to the end of the stream; the
        // server closes it only after drawing.
        byte[] Send(byte[] request)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        NetworkStream stream = client.GetStream();
                        stream.Write(request, 0, request.Length);
                        client.Client.Shutdown(SocketShutdown.Send);
                        var reply = new MemoryStream();
                        stream.CopyTo(reply);
                        return reply.ToArray();
                    }
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        // Under Mono and Xvfb the first drawing after a resize can be clipped or painted over, so
        // the request is sent again once the window has settled; the first reply is returned.
        byte[] SendTwice(byte[] request)
        {
            byte[] reply = Send(request);
            Thread.Sleep(500);
            Send(request);
            return reply;
        }

        // No window manager runs under Xvfb to answer Mono's minimize and maximize requests, so the
        // test stands for one: Mono is told the window's state, the tray icon's event that the
        // designer wires is raised, and the state that the form then asks for is returned.
        FormWindowState ClickIcon(string handler, FormWindowState state)
        {
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
            object icon = typeof(Form1).GetField("notifyIcon1", hidden).GetValue(form);
            Type hwnd = typeof(Form).Assembly.GetType("System.Windows.Forms.Hwnd");
            return (FormWindowState)form.Invoke((Func<object>)(() =>
            {
                object window = hwnd.GetMethod("ObjectFromHandle").Invoke(null, new object[] { form.Handle });
                hwnd.GetField("cached_window_state", hidden).SetValue(window, state);
                typeof(NotifyIcon).GetMethod(handler, hidden).Invoke(icon, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
                return typeof(Form).GetField("window_state", hidden).GetValue(form);
            }));
        }

        // The screen 10 pixels below y and 5 pixels into each 20-pixel block from screen x 30, as
        // palette indexes: '-' for black and '?' for any other colour.
        static string Row(int y, int blocks)
        {
            var row = new StringBuilder();
            using (var bitmap = new Bitmap(20 * blocks, 1))
            {
                using (Graphics screen = Graphics.FromImage(bitmap))
                {
                    screen.CopyFromScreen(30, y + 10, 0, 0, bitmap.Size);
                }
                for (int i = 0; i < blocks; i++)
                {
                    int colour = bitmap.GetPixel(20 * i + 5, 0).ToArgb();
                    int index = Array.FindIndex(palette, c => c.ToArgb() == colour);
                    row.Append(colour == Color.Black.ToArgb() ? '-' : index < 0 ? '?' : (char)('0' + index));
                }
            }
            return row.ToString();
        }
    }
}
