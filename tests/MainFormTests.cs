/*
 * Drives the fingerprint WinForms app end to end from xUnit. A class fixture starts a local SQL
 * server process on a throwaway data file and seeds the rows the forms read. Each test then opens
 * MainForm or the staff picker, clicks buttons and reads controls through reflection on their
 * fields, and checks the log, the labels and the BioInfo table. A finger is simulated by writing a
 * PNG to the path in IDWORKS_FINGER, and the sensor list comes from IDWORKS_SENSORS. The UI runs
 * on the test thread, so Pump spins the message loop until a condition holds, and tests run one at
 * a time against the shared server.
 */
using CSharp;
using DLLsSampleCSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a data file of its own, at the port of the app's
    /// connection string, and puts in the rows that the tests read.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Unique per fixture, so parallel or leftover runs never share a data file or finger
        /// image; Dispose deletes it with everything inside.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "fingertests-" + Guid.NewGuid().ToString("N"));
        private readonly Process server;

        public ServerFixture()
        {
            Directory.CreateDirectory(Folder);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the first folder holding "stubs"; if none exists,
            // GetDirectoryName eventually yields null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root);
            }
            // The port is the text after the first comma of the app's data source, so the server
            // listens exactly where the app connects; a data source without a comma throws here.
            string port = new CauHinhSerVer_version2.clsKetNoi().Connect().DataSource.Split(',')[1];
            server = Process.Start(new ProcessStartInfo("dotnet")
            {
                Arguments = "\"" + Path.Combine(root, "stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll") + "\" \"" + Path.Combine(Folder, "data.db") + "\" " + port,
                UseShellExecute = false,
            });
            // Tries to connect up to 101 times, 200 ms apart (about 20 seconds), then rethrows the
            // last SocketException so a server that never starts fails the fixture.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", int.Parse(port)).Close();
                    break;
                }
                catch (SocketException)
                {
                    if (tries == 100)
                    {
                        throw;
                    }
                    System.Threading.Thread.Sleep(200);
                }
            }
            // MONAN ids 11 and 12 match the IDWORKS_SENSORS values set per test, so each sensor
            // entry resolves to a name; TB_CNS maps staff 5 and 6 to the NV05 and NV06 codes that
            // identification shows.
            Execute("insert into MONAN (ma, Name) values (@p0, @p1), (@p2, @p3)", 11, "Nguyễn Lan", 12, "Trần Minh");
            Execute("insert into tnv (MANV, TENNV, NHOMTAIKHOAN) values (@p0, @p1, @p2), (@p3, @p4, @p5), (@p6, @p7, @p8)",
                5, "Lê Hoa", "Pharmacist", 6, "Phạm Bình", "Pharmacist", 7, "Võ Nam", "Cashier");
            Execute("insert into TB_CNS (ID, MaNhanVien) values (@p0, @p1), (@p2, @p3)", "NV05", 5, "NV06", 6);
        }

        public int Execute(string sql, params object[] values)
        {
            using (SqlConnection con = new CauHinhSerVer_version2.clsKetNoi().Connect())
            {
                SqlCommand command = new SqlCommand(sql, con);
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                con.Open();
                return command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // Pooled connections are cleared and the process is awaited before deleting, so no
            // open handle keeps the data file locked.
            SqlConnection.ClearAllPools();
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class MainFormTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture db;
        private readonly string finger;
        private readonly List<Form> forms = new List<Form>();
        private int touches;

        /// <summary>
        /// Runs before every test: removes the previous finger image, empties BioInfo and resets
        /// both variables, since one test clears IDWORKS_SENSORS.
        /// </summary>
        public MainFormTests(ServerFixture db)
        {
            this.db = db;
            finger = Path.Combine(db.Folder, "finger.png");
            File.Delete(finger);
            db.Execute("delete from BioInfo");
            Environment.SetEnvironmentVariable("IDWORKS_SENSORS", "11,12");
            Environment.SetEnvironmentVariable("IDWORKS_FINGER", finger);
        }

        public void Dispose()
        {
            forms.ForEach(form => form.Close());
            // A condition that is always true makes Pump run DoEvents once, which lets the close
            // messages be processed.
            Pump(() => true);
        }

        private static T Get<T>(object owner, string name)
        {
            // Finds public or non-public instance fields by exact name; an unknown name throws
            // NullReferenceException and a wrong T throws InvalidCastException.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        private static void Pump(Func<bool> until)
        {
            // Each round processes pending messages, checks the condition, then sleeps 20 ms;
            // after 10 seconds without success it throws TimeoutException.
            for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end; System.Threading.Thread.Sleep(20))
            {
                Application.DoEvents();
                if (until())
                {
                    return;
                }
            }
            throw new TimeoutException();
        }

        private T Open<T>(T form) where T : Form
        {
            // Recorded so Dispose closes it even when the test fails early.
            forms.Add(form);
            form.Show();
            Pump(() => form.IsHandleCreated);
            return form;
        }

        private string Log(MainForm form)
        {
            return Get<TextBox>(form, "logTextBox").Text;
        }

        /// <summary>Puts a finger on the sensor: a 64x64 image, light where pattern says so.</summary>
        private void Touch(Func<int, int, bool> pattern)
        {
            using (Bitmap image = new Bitmap(64, 64))
            {
                for (int x = 0; x < 64; x++)
                {
                    for (int y = 0; y < 64; y++)
                    {
                        image.SetPixel(x, y, pattern(x, y) ? Color.White : Color.Black);
                    }
                }
                image.Save(finger, ImageFormat.Png);
            }
            // Write times step forward one second per touch (now+1s, now+2s, ...), so every touch
            // is strictly newer than the previous one even within one clock tick.
            File.SetLastWriteTimeUtc(finger, DateTime.UtcNow.AddSeconds(++touches));
        }

        private static bool Stripes(int x, int y)
        {
            // Vertical bands 8 px wide: x 0–7 white, 8–15 black, 16–23 white.
            return x / 8 % 2 == 0;
        }

        private static bool Rings(int x, int y)
        {
            // Rings 6 px wide around (32,32): distance 5 gives 0 and white, distance 7 gives 1 and
            // black.
            return (int)Math.Sqrt((x - 32) * (x - 32) + (y - 32) * (y - 32)) / 6 % 2 == 0;
        }

        /// <summary>Picks staff number N in the staff picker as soon as it opens; with none, closes it.</summary>
        private void AnswerPicker(string staff)
        {
            // Ticks run on the UI thread's message loop, so they can reach the picker once the
            // enroll click has opened it and filled its grid.
            Timer answer = new Timer { Interval = 100 };
            answer.Tick += (s, e) =>
            {
                frmlaydulieunhanvien picker = Application.OpenForms.OfType<frmlaydulieunhanvien>().FirstOrDefault();
                DataGridView grid = picker == null ? null : Get<DataGridView>(picker, "dgvNhanVien");
                if (grid != null && grid.Rows.Count > 0)
                {
                    // Stops after the first tick that sees rows, so one call answers one picker
                    // only.
                    answer.Dispose();
                    if (staff == null)
                    {
                        picker.Close();
                        return;
                    }
                    // First throws if no row carries the requested staff number.
                    grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(row => Convert.ToString(row.Cells[0].Value) == staff).Cells[0];
                    Get<Button>(picker, "btnChon").PerformClick();
                }
            };
            answer.Start();
        }

        /// <summary>Puts a finger on the sensor and enrolls it for staff number N.</summary>
        private void Enroll(MainForm form, Func<int, int, bool> pattern, string staff)
        {
            // The image and the answerer must both be in place before the click that reads the
            // sensor and opens the picker.
            Touch(pattern);
            AnswerPicker(staff);
            Get<Button>(form, "cmdString2Bio").PerformClick();
        }

        [Fact]
        public void StartFillsSensorsAndFirstSensorsName()
        {
            MainForm form = Open(new MainForm());
            ComboBox sensors = Get<ComboBox>(form, "cmbmonan");
            // Items come straight from IDWORKS_SENSORS, and the first is selected at start.
            Assert.Equal(new[] { "11", "12" }, sensors.Items.Cast<string>());
            Assert.Equal(0, sensors.SelectedIndex);
            Assert.Equal("Nguyễn Lan", Get<TextBox>(form, "txtmanhanvien").Text);
            Assert.Equal("Nguyễn Lan", Get<TextBox>(form, "txtmanhanvien_enroll").Text);
        }

        [Fact]
        public void LookupByIdShowsItsNameAndClearsForUnknownId()
        {
            MainForm form = Open(new MainForm());
            ComboBox sensors = Get<ComboBox>(form, "cmbmonan");
            sensors.SelectedIndex = 1;
            Assert.Equal("Trần Minh", Get<TextBox>(form, "txtmanhanvien").Text);
            // A quoted text that matches no id empties both name boxes.
            sensors.Text = "99' or '1'='1";
            Assert.Equal("", Get<TextBox>(form, "txtmanhanvien").Text);
            Assert.Equal("", Get<TextBox>(form, "txtmanhanvien_enroll").Text);
        }

        [Fact]
        public void StaffPickerFiltersByNameAndHandsOnTheStaffNumber()
        {
            frmlaydulieunhanvien picker = new frmlaydulieunhanvien();
            string picked = null;
            picker.GetData = chuoi => picked = chuoi;
            Open(picker);
            DataGridView grid = Get<DataGridView>(picker, "dgvNhanVien");
            // Staff 7 is left out of the seeded three.
            Assert.Equal(new[] { "5", "6" }, grid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells[0].Value)));
            Control box = Get<Control>(picker, "txtTaiKhoan"), gridPanel = Get<Control>(picker, "pnlLuoi");
            // In screen coordinates the filter box sits wholly above the grid panel.
            Assert.True(box.RectangleToScreen(box.ClientRectangle).Bottom <= gridPanel.RectangleToScreen(gridPanel.ClientRectangle).Top);

            // Typing part of a name narrows the grid to the matching staff.
            Get<TextBox>(picker, "txtTaiKhoan").Text = "Bình";
            Assert.Equal(new[] { "6" }, grid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells[0].Value)));

            Get<Button>(picker, "btnChon").PerformClick();
            Assert.Equal("6", picked);
            // After choosing, the picker is either closed or hidden.
            Assert.True(picker.IsDisposed || !picker.Visible);
        }

        [Fact]
        public void StartScanStartsIdentificationOnlyWithASensor()
        {
            // With no sensors the start fails with an invalid-device error and the button stays
            // usable.
            Environment.SetEnvironmentVariable("IDWORKS_SENSORS", null);
            MainForm form = Open(new MainForm());
            Get<Button>(form, "cmdLayVanTay").PerformClick();
            Assert.Contains("Idiwrapper finish: IDIERR_INVALID_DEVICE", Log(form));
            Assert.True(Get<Button>(form, "cmdLayVanTay").Enabled);
            form.Close();

            Environment.SetEnvironmentVariable("IDWORKS_SENSORS", "11,12");
            form = Open(new MainForm());
            Get<Button>(form, "cmdLayVanTay").PerformClick();
            Assert.Contains("Start successfully", Log(form));
            Assert.Contains("Imgwrapper StartDataReceiving: IDIERR_OK", Log(form));
            // A successful start disables itself and enables template loading.
            Assert.False(Get<Button>(form, "cmdLayVanTay").Enabled);
            Assert.True(Get<Button>(form, "cmdDuyetVanTay").Enabled);
        }

        [Fact]
        public void EnrollSavesTheTemplateAndIdentifiesItsFinger()
        {
            MainForm form = Open(new MainForm());
            Get<Button>(form, "cmdLayVanTay").PerformClick();
            Enroll(form, Stripes, "5");

            DataTable saved = new CauHinhSerVer_version2.clsKetNoi().GetDataTable("select * from BioInfo");
            Assert.Equal(1, saved.Rows.Count);
            Assert.Equal(5, saved.Rows[0]["input_id"]);
            byte[] template = (byte[])saved.Rows[0]["FingerData"];
            // The saved template is 256 bytes and is echoed to the log in hexadecimal.
            Assert.Equal(256, template.Length);
            Assert.Contains("Item Tag: 5", Log(form));
            Assert.Contains("DataSize: 256", Log(form));
            Assert.Contains("Item FingerData: " + string.Concat(template.Select(b => b.ToString("X2"))), Log(form));

            // The same pattern touched again must be identified as the enrolled staff member.
            Touch(Stripes);
            Pump(() => Get<Label>(form, "label2").Text != "");
            Assert.Equal("Nhân viên NV05", Get<Label>(form, "label2").Text);
            Assert.NotNull(Get<PictureBox>(form, "picFingerImg").Image);
        }

        [Fact]
        public void EnrollWithoutFingerOrStaffSavesNothing()
        {
            MainForm form = Open(new MainForm());
            // Clicking before any finger image exists logs an image error; closing the picker
            // without a choice then saves nothing.
            Get<Button>(form, "cmdString2Bio").PerformClick();
            Assert.Contains("GetImageData error: ", Log(form));
            Enroll(form, Stripes, null);
            Assert.DoesNotContain("Item Tag", Log(form));
            Assert.Equal(0, new CauHinhSerVer_version2.clsKetNoi().GetDataTable("select * from BioInfo").Rows.Count);
        }

        [Fact]
        public void LoadTemplatesIdentifiesEveryEnrolledFingerAndFailsAnother()
        {
            MainForm form = Open(new MainForm());
            Get<Button>(form, "cmdLayVanTay").PerformClick();
            Enroll(form, Stripes, "5");
            Enroll(form, Rings, "6");
            // Reopening drops whatever the first form holds, so identification must rely on
            // templates loaded from BioInfo.
            form.Close();

            form = Open(new MainForm());
            Get<Button>(form, "cmdLayVanTay").PerformClick();
            Get<Button>(form, "cmdDuyetVanTay").PerformClick();
            Assert.Contains("Add Template done", Log(form));
            Label label2 = Get<Label>(form, "label2");

            Touch(Rings);
            Pump(() => label2.Text != "");
            Assert.Equal("Nhân viên NV06", label2.Text);
            Assert.Contains("Tag: 6 - Score: 100", Log(form));

            // Horizontal stripes, Stripes turned by a quarter turn, match no enrolled template.
            Touch((x, y) => y / 8 % 2 == 0);
            // Waits for the label to move off the previous match before checking the failure text.
            Pump(() => label2.Text != "Nhân viên NV06");
            Assert.Equal("Kiểm tra lại vân tay", label2.Text);
            Assert.Contains("Identified failure", Log(form));
        }
    }
}
