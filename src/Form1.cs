/*
 * Runs a Bluetooth listener on a background thread that reads a fixed 40-byte request from each
 * client, checks its 10-byte ASCII header and six 16-bit fields, and replies with 11 bytes ending
 * in an accept or reject code. An accepted request is stored in rev_buf, and UpDateUI is run on
 * the UI thread through Invoke. UpDateUI decodes a pattern index, six big-endian geometry values
 * and RGB colours, and ShowPicture uses them to resize and move the borderless window and paint a
 * solid fill or a tiled pattern. The tray icon toggles between minimized and the last received
 * picture, and a double-click clears the loop flag and closes the form.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using System.Threading;
using System.IO;

namespace BLEServer
{
    public partial class Form1 : Form
    {

        public delegate void BackgroundUIUpdate();
        /// <summary>
        /// Bound to UpDateUI in the constructor so the server thread can hand drawing to the UI
        /// thread with Invoke.
        /// </summary>
        BackgroundUIUpdate BackgroundShowPicture;
        private Thread ServerThread;
        /// <summary>
        /// The standard Bluetooth Serial Port Profile service UUID.
        /// </summary>
        private Guid mguid = new Guid("00001101-0000-1000-8000-00805f9b34fb");
        private BluetoothListener serverlisten;
        private BluetoothClient client;
        private Stream serverStream;
        /// <summary>
        /// Last accepted 40-byte request, or null until one arrives. It is written on the server
        /// thread and read on the UI thread. Each connection allocates a new array, so a stored
        /// request is never overwritten by a later read.
        /// </summary>
        byte[] rev_buf;
        /// <summary>
        /// Checked only before each accept, so clearing it does not wake a thread blocked in
        /// AcceptBluetoothClient.
        /// </summary>
        bool ischeckthread = true;
        public Form1()
        {
            InitializeComponent();
            BackgroundShowPicture = new BackgroundUIUpdate(UpDateUI);
        }
        public void UpDateUI()
        {
            this.WindowState = FormWindowState.Maximized;
            Color[] colors;
            var rev = rev_buf;
            // Byte 10 selects the pattern and sets how many RGB triples are read from byte 23 on:
            // four for patterns 1 and 3, one for 2, and two for any other value.
            switch (rev[10])
            {
                case 1:
                case 3:
                    colors = new Color[4];
                    colors[0] = Color.FromArgb(rev[23], rev[24], rev[25]);
                    colors[1] = Color.FromArgb(rev[26], rev[27], rev[28]);
                    colors[2] = Color.FromArgb(rev[29], rev[30], rev[31]);
                    colors[3] = Color.FromArgb(rev[32], rev[33], rev[34]);
                    break;
                case 2:
                    colors = new Color[1];
                    colors[0] = Color.FromArgb(rev[23], rev[24], rev[25]);
                    break;
                default:
                    colors = new Color[2];
                    colors[0] = Color.FromArgb(rev[23], rev[24], rev[25]);
                    colors[1] = Color.FromArgb(rev[26], rev[27], rev[28]);
                    break;
            }
            // Each value is two bytes in big-endian order: bytes 0x07 and 0x80 give 0x0780 = 1920.
            // The values are width, height, x, y, tile width and tile height. FieldsInRange keeps
            // them at or below 32767 so Convert.ToInt16 does not throw.
            ShowPicture(rev[10], Convert.ToInt16(rev[11] << 8 | rev[12]),
            Convert.ToInt16(rev[13] << 8 | rev[14]),
            Convert.ToInt16(rev[15] << 8 | rev[16]),
            Convert.ToInt16(rev[17] << 8 | rev[18]),
            Convert.ToInt16(rev[19] << 8 | rev[20]),
            Convert.ToInt16(rev[21] << 8 | rev[22]), colors);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            FormBorderStyle = FormBorderStyle.None;
            this.WindowState = FormWindowState.Minimized;
            ServerThread = new Thread(TheadServerloop);
            // A background thread does not keep the process alive after the form closes.
            ServerThread.IsBackground = true;
            ServerThread.Start();
        }
        public void TheadServerloop()
        {
            try
            {
                // If the listener fails to start, a message is shown and the thread ends with no
                // retry.
                serverlisten = new BluetoothListener(mguid);
                serverlisten.Start();
            }
            catch
            {
                MessageBox.Show("Server Listen Fail!");
                return;
            }
            while (ischeckthread)
            {

                Console.WriteLine(DateTime.Now.ToString("T"));
                // Blocks until a client connects, and a null client ends the loop.
                client = serverlisten.AcceptBluetoothClient();
                if (client == null)
                {
                    break;
                }
                try
                {
                    serverStream = client.GetStream();
                    byte[] w_buf = new byte[40];
                    byte[] buf = new byte[40];
                    int total = 0;
                    int n;
                    // Read may return fewer bytes than asked for, so reading continues until 40
                    // bytes arrive or the stream ends. A shorter message leaves total under 40 and
                    // is rejected.
                    while (total < buf.Length && (n = serverStream.Read(buf, total, buf.Length - total)) > 0)
                    {
                        total += n;
                    }
                    if (total == buf.Length && Encoding.ASCII.GetString(buf, 0, 10).Equals("MBITSP2020") && FieldsInRange(buf))
                    {
                        rev_buf = buf;
                        // The reply echoes the 10 header bytes, and byte 10 carries the result
                        // (0x06 is ASCII ACK).
                        Buffer.BlockCopy(rev_buf, 0, w_buf, 0, 10);
                        Console.WriteLine("\n" + DateTime.Now.ToString("T") + "\n");
                        w_buf[10] = 0x06;
                       serverStream.Write(w_buf, 0, 11);
                        // Invoke blocks this thread until drawing finishes, so the next client is
                        // not accepted before then.
                        this.Invoke(BackgroundShowPicture);
                    }
                    else
                    {
                        // On rejection the first ten reply bytes remain zero, followed by 0x18
                        // (ASCII CAN).
                        w_buf[10] = 0x18;
                        serverStream.Write(w_buf, 0, 11);
                    }
                    serverStream.Close();
                }
                catch (Exception)
                {
                }
                // Runs after any swallowed I/O exception too, so each connection is closed.
                client.Close();
                client.Dispose();

            }
        }

        /// <summary>
        /// Checks the six big-endian pairs starting at bytes 11, 13 and so on up to 21. For
        /// example, bytes 0x80 and 0x00 give 32768, which is over the limit and rejected.
        /// </summary>
        private static bool FieldsInRange(byte[] buf)
        {
            for (int i = 11; i < 23; i += 2)
            {
                if ((buf[i] << 8 | buf[i + 1]) > short.MaxValue)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The window is resized and moved first, then painted once through CreateGraphics rather
        /// than in a Paint handler.
        /// </summary>
        public void ShowPicture(int index, int w, int h, int x, int y, int b_w, int b_h, Color[] colors)
        {
            this.Width = w;
            this.Height = h;
            Location = new Point(x, y);

            int columns = 1;
            int rows = 1;
            Graphics graphics = this.CreateGraphics();
            // Each branch disposes this brush before replacing it, and the final one is disposed
            // after the switch.
            SolidBrush brush = new SolidBrush(colors[0]);
            switch (index)
            {
                case 0:
                    // If there are too few colours or a tile size is zero, nothing is drawn,
                    // although the window has already been resized.
                    if (colors.Length >= 2 && b_w > 0 && b_h > 0)
                    {
                        // Partial tiles are rounded up: w=1920 and b_w=500 give 3.84, so there are
                        // 4 columns and the last one is cut off at the window edge.
                        columns = Convert.ToInt16(Math.Ceiling((float)w / b_w));
                        rows = Convert.ToInt16(Math.Ceiling((float)h / b_h));
                        for (int i = 0; i < rows; i++)
                        {
                            for (int j = 0; j < columns; j++)
                            {
                                // The previous cell's brush is released before a new one is made.
                                brush.Dispose();
                                // Checkerboard: a cell gets colour 0 when its row and column
                                // parity match, and colour 1 otherwise.
                                if (j % 2 == (i % 2))
                                {
                                    brush = new SolidBrush(colors[0]);
                                }
                                else
                                {
                                    brush = new SolidBrush(colors[1]);
                                }
                                graphics.FillRectangle(brush, new Rectangle(b_w * j, b_h * i, b_w, b_h));
                            }
                        }
                    }
                    break;
                case 1:
                    if (colors.Length >= 4 && b_w > 0 && b_h > 0)
                    {
                        columns = Convert.ToInt16(Math.Ceiling((float)w / b_w));
                        rows = Convert.ToInt16(Math.Ceiling((float)h / b_h));
                        for (int i = 0; i < rows; i++)
                        {
                            for (int j = 0; j < columns; j++)
                            {
                                brush.Dispose();
                                // Even rows cycle colours 0,1,2,3 and odd rows run 3,2,1,0. For
                                // example, at j=5 an even row uses colours[1] and an odd row uses
                                // colours[4-1-1]=colours[2].
                                if (i % 2 == 0)
                                {
                                    brush = new SolidBrush(colors[j % 4]);
                                }
                                else
                                {
                                    brush = new SolidBrush(colors[4 - j % 4 - 1]);
                                }
                                graphics.FillRectangle(brush, new Rectangle(b_w * j, b_h * i, b_w, b_h));
                            }

                        }
                    }
                    break;
                case 3:
                    if (colors.Length >= 4 && b_w > 0 && b_h > 0)
                    {
                        columns = Convert.ToInt16(Math.Ceiling((float)w / b_w));
                        rows = Convert.ToInt16(Math.Ceiling((float)h / b_h));
                        for (int i = 0; i < rows; i++)
                        {
                            for (int j = 0; j < columns; j++)
                            {
                                brush.Dispose();
                                // A 2x2 palette: even rows alternate colours 0 and 1, and odd rows
                                // alternate colours 2 and 3.
                                if (i % 2 == 0)
                                {
                                    brush = new SolidBrush(colors[j % 2]);
                                }
                                else
                                {
                                    brush = new SolidBrush(colors[2 + j % 2]);
                                }
                                graphics.FillRectangle(brush, new Rectangle(b_w * j, b_h * i, b_w, b_h));
                            }

                        }
                    }
                    break;
                // Pattern 2 and any index without a case fill the whole window with the first
                // colour.
                default:
                    brush.Dispose();
                    brush = new SolidBrush(colors[0]);
                    graphics.FillRectangle(brush, new Rectangle(0, 0, w, h));
                    break;
            }
            brush.Dispose();
            graphics.Dispose();
        }

        private void notifyIcon1_MouseClick(object sender, MouseEventArgs e)
        {
            // The window is restored only if a request has been received, and it is redrawn from
            // rev_buf.
            if (this.WindowState == FormWindowState.Minimized)
            {
                if (rev_buf != null)
                {
                    this.WindowState = FormWindowState.Maximized;
                    UpDateUI();
                }
            }
            else {
                this.WindowState = FormWindowState.Minimized;
            }
        }
        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Also attached to the form's own double-click in the designer.
            ischeckthread = false;
            Close();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Sets the form to 1920 by 1080 pixels.
            this.Width = 1920;
            this.Height = 1080;

        }
    }
}
