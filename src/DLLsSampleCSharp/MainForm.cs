/*
 * A Windows Forms window that drives fingerprint sensors through the Idworks wrapper libraries and
 * keeps fingerprint templates in a SQL Server table. On load it opens the database connection,
 * lists the connected sensor IDs in the combo box, and initializes image capture and template
 * extraction. "Start Scan" acquires a sensor for identification and subscribes to identification
 * results and captured images. "Load Templates" copies the BioInfo rows into the identifier, and
 * "String to Bio" pauses identification, extracts one template, stores it under a staff number
 * chosen in a dialog, then resumes identification. A successful identification writes the matched
 * tag into a hidden text box, whose change handler looks up the staff record and shows it in the
 * red label.
 */
using Itworks.Idworks;
using Itworks.Idworks.FpeWrapper;
using Itworks.Idworks.IdiWrapper;
using Itworks.Idworks.IslWrapper;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace DLLsSampleCSharp
{
    public class MainForm : Form
    {
        /// <summary>
        /// Opened in MainForm_Load and used by the SqlDataAdapter code that reads and writes
        /// BioInfo; the lookups through ketNoi.GetDataTable do not pass it.
        /// </summary>
        private SqlConnection con;
        private Button cmdLayVanTay;
        private Label label4;
        private TextBox txtmanhanvien_enroll;
        private GroupBox GroupBox1;
        private GroupBox GroupBox2;
        private Label label3;
        private TextBox txtmanhanvien;
        private Button cmdDuyetVanTay;
        /// <summary>
        /// Receives every status line through txtAlert.
        /// </summary>
        internal TextBox logTextBox;
        private PictureBox picFingerImg;
        private Label label1;
        private Button cmdString2Bio;
        private ComboBox cmbmonan;
        private Label label2;
        /// <summary>
        /// Hidden box that carries the tag of the last identified finger; changing its text
        /// triggers the staff lookup in txtmanhanvien_finger_TextChanged.
        /// </summary>
        private TextBox txtmanhanvien_finger;
        /// <summary>
        /// Set by GetMaNhanVien from the staff dialog and saved as the template's tag; it keeps its
        /// last value between enrolments.
        /// </summary>
        public int input_id;
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Holds InvalidSensorID until cmdLayVanTay_Click acquires a sensor; the handlers compare
        /// it with InvalidSensorID before calling the identification library.
        /// </summary>
        private uint acquiredSensorIDForIdentification = IsubUartComWrapper.InvalidSensorID;
        /// <summary>
        /// Acquired at the start of each enrolment and reset to InvalidSensorID in its finally
        /// block, so every "String to Bio" click acquires the sensor again.
        /// </summary>
        private uint acquiredSensorIDForReceivingData = IsubUartComWrapper.InvalidSensorID;
        /// <summary>
        /// Supplies the SQL connection (Connect) and ad hoc query results (GetDataTable).
        /// </summary>
        private CauHinhSerVer_version2.clsKetNoi ketNoi = new CauHinhSerVer_version2.clsKetNoi();
        public string manhanvien_finger = null;

        /// <summary>
        /// Only builds the controls; libraries and the database are set up later in MainForm_Load.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Besides placement it wires the event handlers, starts "Load Templates"
        /// disabled, hides txtmanhanvien_finger and makes the log read-only.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.cmbmonan = new System.Windows.Forms.ComboBox();
            this.cmdString2Bio = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.picFingerImg = new System.Windows.Forms.PictureBox();
            this.logTextBox = new System.Windows.Forms.TextBox();
            this.cmdDuyetVanTay = new System.Windows.Forms.Button();
            this.txtmanhanvien = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.GroupBox2 = new System.Windows.Forms.GroupBox();
            this.GroupBox1 = new System.Windows.Forms.GroupBox();
            this.txtmanhanvien_finger = new System.Windows.Forms.TextBox();
            this.txtmanhanvien_enroll = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.cmdLayVanTay = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.picFingerImg)).BeginInit();
            this.GroupBox2.SuspendLayout();
            this.GroupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // cmbmonan
            // 
            this.cmbmonan.Location = new System.Drawing.Point(108, 20);
            this.cmbmonan.Name = "cmbmonan";
            this.cmbmonan.Size = new System.Drawing.Size(160, 21);
            this.cmbmonan.TabIndex = 1;
            this.cmbmonan.TextChanged += new System.EventHandler(this.cmbmonan_TextChanged);
            // 
            // cmdString2Bio
            // 
            this.cmdString2Bio.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cmdString2Bio.Location = new System.Drawing.Point(312, 160);
            this.cmdString2Bio.Name = "cmdString2Bio";
            this.cmdString2Bio.Size = new System.Drawing.Size(100, 28);
            this.cmdString2Bio.TabIndex = 5;
            this.cmdString2Bio.Text = "String to Bio";
            this.cmdString2Bio.Click += new System.EventHandler(this.cmdString2Bio_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = false;
            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.label1.Location = new System.Drawing.Point(8, 48);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(94, 20);
            this.label1.TabIndex = 2;
            this.label1.Text = "Enter  to search";
            // 
            // picFingerImg
            // 
            this.picFingerImg.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.picFingerImg.Location = new System.Drawing.Point(8, 128);
            this.picFingerImg.Name = "picFingerImg";
            this.picFingerImg.Size = new System.Drawing.Size(88, 92);
            this.picFingerImg.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picFingerImg.TabIndex = 18;
            this.picFingerImg.TabStop = false;
            // 
            // logTextBox
            // 
            this.logTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logTextBox.Location = new System.Drawing.Point(3, 16);
            this.logTextBox.Multiline = true;
            this.logTextBox.Name = "logTextBox";
            this.logTextBox.ReadOnly = true;
            this.logTextBox.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.logTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logTextBox.Size = new System.Drawing.Size(406, 193);
            this.logTextBox.TabIndex = 12;
            // 
            // cmdDuyetVanTay
            // 
            this.cmdDuyetVanTay.Enabled = false;
            this.cmdDuyetVanTay.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cmdDuyetVanTay.Location = new System.Drawing.Point(206, 160);
            this.cmdDuyetVanTay.Name = "cmdDuyetVanTay";
            this.cmdDuyetVanTay.Size = new System.Drawing.Size(100, 28);
            this.cmdDuyetVanTay.TabIndex = 4;
            this.cmdDuyetVanTay.Text = "Load Templates";
            this.cmdDuyetVanTay.Click += new System.EventHandler(this.cmdDuyetVanTay_Click);
            // 
            // txtmanhanvien
            // 
            this.txtmanhanvien.Location = new System.Drawing.Point(108, 48);
            this.txtmanhanvien.Name = "txtmanhanvien";
            this.txtmanhanvien.Size = new System.Drawing.Size(208, 20);
            this.txtmanhanvien.TabIndex = 3;
            // 
            // label3
            // 
            this.label3.AutoSize = false;
            this.label3.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.label3.Location = new System.Drawing.Point(8, 20);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(94, 20);
            this.label3.TabIndex = 0;
            this.label3.Text = "id";
            // 
            // GroupBox2
            // 
            this.GroupBox2.Controls.Add(this.logTextBox);
            this.GroupBox2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.GroupBox2.Location = new System.Drawing.Point(4, 228);
            this.GroupBox2.Name = "GroupBox2";
            this.GroupBox2.Size = new System.Drawing.Size(412, 212);
            this.GroupBox2.TabIndex = 9;
            this.GroupBox2.TabStop = false;
            this.GroupBox2.Text = "Log";
            // 
            // GroupBox1
            // 
            this.GroupBox1.Controls.Add(this.txtmanhanvien_finger);
            this.GroupBox1.Controls.Add(this.txtmanhanvien_enroll);
            this.GroupBox1.Controls.Add(this.txtmanhanvien);
            this.GroupBox1.Controls.Add(this.label1);
            this.GroupBox1.Controls.Add(this.label3);
            this.GroupBox1.Controls.Add(this.cmbmonan);
            this.GroupBox1.Controls.Add(this.label4);
            this.GroupBox1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.GroupBox1.Location = new System.Drawing.Point(4, 4);
            this.GroupBox1.Name = "GroupBox1";
            this.GroupBox1.Size = new System.Drawing.Size(412, 120);
            this.GroupBox1.TabIndex = 8;
            this.GroupBox1.TabStop = false;
            this.GroupBox1.Text = "Infor";
            // 
            // txtmanhanvien_finger
            // 
            this.txtmanhanvien_finger.Location = new System.Drawing.Point(322, 20);
            this.txtmanhanvien_finger.Name = "txtmanhanvien_finger";
            this.txtmanhanvien_finger.Size = new System.Drawing.Size(64, 20);
            this.txtmanhanvien_finger.TabIndex = 19;
            this.txtmanhanvien_finger.Visible = false;
            this.txtmanhanvien_finger.TextChanged += new System.EventHandler(this.txtmanhanvien_finger_TextChanged);
            // 
            // txtmanhanvien_enroll
            // 
            this.txtmanhanvien_enroll.Location = new System.Drawing.Point(108, 76);
            this.txtmanhanvien_enroll.Name = "txtmanhanvien_enroll";
            this.txtmanhanvien_enroll.Size = new System.Drawing.Size(208, 20);
            this.txtmanhanvien_enroll.TabIndex = 7;
            // 
            // label4
            // 
            this.label4.AutoSize = false;
            this.label4.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.label4.Location = new System.Drawing.Point(8, 76);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(94, 20);
            this.label4.TabIndex = 6;
            this.label4.Text = "Staff";
            // 
            // cmdLayVanTay
            // 
            this.cmdLayVanTay.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cmdLayVanTay.Location = new System.Drawing.Point(100, 160);
            this.cmdLayVanTay.Name = "cmdLayVanTay";
            this.cmdLayVanTay.Size = new System.Drawing.Size(100, 28);
            this.cmdLayVanTay.TabIndex = 3;
            this.cmdLayVanTay.Text = "Start Scan";
            this.cmdLayVanTay.Click += new System.EventHandler(this.cmdLayVanTay_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = false;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.Color.Red;
            this.label2.Location = new System.Drawing.Point(100, 128);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(312, 24);
            this.label2.TabIndex = 20;
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(420, 446);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.picFingerImg);
            this.Controls.Add(this.GroupBox2);
            this.Controls.Add(this.cmdDuyetVanTay);
            this.Controls.Add(this.cmdString2Bio);
            this.Controls.Add(this.cmdLayVanTay);
            this.Controls.Add(this.GroupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Connect Finger";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picFingerImg)).EndInit();
            this.GroupBox2.ResumeLayout(false);
            this.GroupBox2.PerformLayout();
            this.GroupBox1.ResumeLayout(false);
            this.GroupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Windows Forms requires the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Looks up the MONAN row whose ma equals the trimmed combo text and copies its Name into
        /// both the search and staff boxes, or clears both when no row matches. Any exception is
        /// shown in a message box instead of propagating to the caller.
        /// </summary>
        private void LayThongTin()
        {
            DataTable tb;
            try
            {
                // Single quotes are doubled inside the literal, so a combo text of O'B is sent as
                // ma='O''B'.
                string query = "select Name from MONAN where ma='" + this.cmbmonan.Text.Trim().Replace("'", "''") + "'";

                tb = ketNoi.GetDataTable(query);

                // When several rows match, only the first row's first column is used.
                if (tb.Rows.Count > 0)
                {
                    this.txtmanhanvien.Text = Convert.ToString(tb.Rows[0][0]);
                    this.txtmanhanvien_enroll.Text = Convert.ToString(tb.Rows[0][0]);
                }
                else
                {
                    this.txtmanhanvien.Text = "";
                    this.txtmanhanvien_enroll.Text = "";
                }
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.ToString());
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            DeviceInfo[] lstDeviceInfo = null;

            // Connecting first gives the template handlers a connection before any button can be
            // pressed.
            this.con = ketNoi.Connect();

            // The ISL library is needed only to enumerate the sensors; the finally block
            // terminates it whether or not enumeration succeeds.
            IsubUartComWrapper.InitLib();

            try
            {
                if (IdentWrapper.InitLib() == IdiResultTypes.IDIERR_OK)
                {
                    int Ret = 0;
                    // InstallNotify reports the number of sensors in Ret; with 0 the combo stays
                    // empty and no lookup runs.
                    IsubUartComWrapper.InstallNotify(ref Ret);

                    if (Ret > 0)
                    {
                        if (IsubUartComWrapper.GetDeviceInfoList(ref lstDeviceInfo, Ret) == IslResultTypes.ISLERR_OK)
                        {
                            cmbmonan.Items.Clear();

                            // The loop trusts Ret as the length of the returned list.
                            for (int i = 0; i < Ret; i++)
                            {
                                this.cmbmonan.Items.Add(Convert.ToString(lstDeviceInfo[i].SensorID));
                            }

                            // Selecting the first sensor ID puts it into the combo text, which the
                            // lookup below and the later Start calls pass as the sensor string.
                            cmbmonan.SelectedIndex = 0;

                            LayThongTin();
                        }
                    }
                }
            }
            finally
            {
                IsubUartComWrapper.TerminateLib();
            }

            // These two initializations sit outside the try, so they run even when identification
            // setup fails or no sensor is found.
            ImageCapWrapper.InitLib();
            FpeWrapper.Init();
        }

        /// <summary>
        /// Starts live identification. A sensor is acquired only when none is held, so a failed
        /// acquisition leaves the ID invalid and the rest of the method does nothing.
        /// </summary>
        private void cmdLayVanTay_Click(object sender, EventArgs e)
        {
            IdiResultTypes idiRet;

            if (this.acquiredSensorIDForIdentification == IsubUartComWrapper.InvalidSensorID)
            {
                idiRet = IdentWrapper.AcquireSensor(ref this.acquiredSensorIDForIdentification);
                txtAlert("Idiwrapper finish: " + Convert.ToString(idiRet));
            }

            if (IsubUartComWrapper.InvalidSensorID != this.acquiredSensorIDForIdentification)
            {
                // The combo text and the two text boxes are passed through to the identification
                // library unchanged.
                idiRet = IdentWrapper.Start(this.acquiredSensorIDForIdentification, SensorTypes.SENSORTYPE_UNDEFINED, cmbmonan.Text, txtmanhanvien.Text, txtmanhanvien_enroll.Text);

                if (IdiResultTypes.IDIERR_OK != idiRet)
                {
                    txtAlert("Idiwrapper start error: " + GetIdiResultTypesMessage(idiRet));
                }
                else
                {
                    txtAlert("Start successfully");

                    IdentWrapper.OnReceivedData += new IdentReceiveDataEventHandler(IdiWrapper_OnReceivedData);
                    // These two log lines print the Start result, because subscribing to an event
                    // does not change idiRet.
                    txtAlert("Idiwrapper AddOnReceivedDataEvent: " + GetIdiResultTypesMessage(idiRet));

                    ImageCapWrapper.OnImageCaptured += new ImageCaptureEventHandler(ImgWrapper_OnFingerImageCaptured);
                    txtAlert("Imgwrapper AddOnFingerImageCapturedEvent: " + GetIdiResultTypesMessage(idiRet));

                    idiRet = IdentWrapper.StartDataReceiving(this.acquiredSensorIDForIdentification, cmbmonan.Text);
                    txtAlert("Imgwrapper StartDataReceiving: " + GetIdiResultTypesMessage(idiRet));

                    // Disabling the button after success keeps the handlers from being attached a
                    // second time, and enabling "Load Templates" allows templates to be loaded
                    // onto the sensor just acquired.
                    cmdLayVanTay.Enabled = false;
                    cmdDuyetVanTay.Enabled = true;
                    txtAlert("Start successfully");
                }
            }
        }

        /// <summary>
        /// Callback handed to the staff dialog; Convert.ToInt32 throws FormatException for
        /// non-numeric text and returns 0 for null.
        /// </summary>
        public void GetMaNhanVien(string maNhanVien)
        {
            this.input_id = Convert.ToInt32(maNhanVien);
        }

        /// <summary>
        /// Enrols one fingerprint: stops identification, extracts a template through the extraction
        /// library, saves it to BioInfo and to the identifier, then restarts identification. An
        /// exception thrown while saving still runs the finally block but skips the restart at the
        /// end.
        /// </summary>
        private void cmdString2Bio_Click(object sender, EventArgs e)
        {
            IdiResultTypes idiRet;
            FpeResultTypes fpeRet;
            byte[] data;
            int i;
            uint dataSize;
            int IndexingValue;
            int FingerIndex;

            if (IsubUartComWrapper.InvalidSensorID != acquiredSensorIDForIdentification)
            {
                // Identification is stopped first so the extraction library can use the sensor; it
                // is restarted at the end of this method.
                IdentWrapper.FinishDataReceiving(this.acquiredSensorIDForIdentification, cmbmonan.Text);
                IdentWrapper.Finish(this.acquiredSensorIDForIdentification, SensorTypes.SENSORTYPE_UNDEFINED, cmbmonan.Text);
            }

            if (IsubUartComWrapper.InvalidSensorID == acquiredSensorIDForReceivingData)
            {
                fpeRet = FpeWrapper.AcquireSensor(ref this.acquiredSensorIDForReceivingData);
                txtAlert("fperet: " + GetFpeResultTypesMessage(fpeRet));
            }

            if (IsubUartComWrapper.InvalidSensorID != acquiredSensorIDForReceivingData)
            {
                try
                {
                    fpeRet = FpeWrapper.Start(this.acquiredSensorIDForReceivingData, SensorTypes.SENSORTYPE_UNDEFINED, cmbmonan.Text, txtmanhanvien.Text, txtmanhanvien_enroll.Text);

                    if (FpeResultTypes.FPEERR_OK != fpeRet)
                    {
                        txtAlert("Fpewrapper start error: " + GetFpeResultTypesMessage(fpeRet));
                    }
                    else
                    {
                        txtAlert("startDataReceiving successfully");

                        // The buffer is sized to MaxFingerImageBytes, which is also the capacity
                        // passed to ExtractTemplate; the call reports how many bytes it wrote in
                        // dataSize.
                        data = new byte[ImageCapWrapper.MaxFingerImageBytes];

                        for (i = 0; i < ImageCapWrapper.MaxFingerImageBytes; i++)
                        {
                            data[i] = 0;
                        }

                        dataSize = 0;
                        // IndexingValue is passed by ref and may come back changed; FingerIndex
                        // stays 1 for every enrolment.
                        IndexingValue = 1;
                        FingerIndex = 1;

                        fpeRet = FpeWrapper.ExtractTemplate(this.acquiredSensorIDForReceivingData, FingerIndex, data, ImageCapWrapper.MaxFingerImageBytes, ref dataSize, ref IndexingValue);
                        if (FpeResultTypes.FPEERR_OK != fpeRet)
                        {
                            txtAlert("GetImageData error: " + GetFpeResultTypesMessage(fpeRet));
                        }
                        else if (dataSize > 0)
                        {
                            // The dialog reports the staff number through the GetMaNhanVien callback.
                            // The template is saved only when a staff member is chosen there.
                            bool chosen = false;
                            try
                            {
                                CSharp.frmlaydulieunhanvien frm = new CSharp.frmlaydulieunhanvien();
                                frm.GetData = new CSharp.frmlaydulieunhanvien.GetString(GetMaNhanVien);
                                chosen = frm.ShowDialog() == DialogResult.OK;
                            }
                            catch (Exception exp)
                            {
                                MessageBox.Show(exp.ToString(), "Lỗi ");
                            }

                            if (chosen)
                            {
                                // The whole BioInfo table is read so the DataSet has its schema;
                                // SqlCommandBuilder derives the INSERT from that SELECT, and
                                // Update inserts only the one row added below, since it is the
                                // only row in Added state.
                                DataSet tb = new DataSet();
                                SqlDataAdapter DA = new SqlDataAdapter();

                                SqlCommandBuilder CMD = new SqlCommandBuilder(DA);

                                DA.SelectCommand = new SqlCommand("select * from BioInfo", this.con);
                                DA.Fill(tb);

                                DataRow row = tb.Tables[0].NewRow();
                                string strFingerData = "";

                                // Copies only the first dataSize bytes and builds a hex string for
                                // the log, two upper-case digits per byte, so bytes 0x0A, 0xFF
                                // become "0AFF".
                                byte[] fingerData = new byte[dataSize];

                                for (i = 0; i < dataSize; i++)
                                {
                                    fingerData[i] = data[i];
                                    strFingerData = strFingerData + fingerData[i].ToString("X2");
                                }

                                GetParamsToSaveTbleRow(input_id, FingerIndex, IndexingValue, fingerData, row);
                                tb.Tables[0].Rows.Add(row);

                                // The row is written to the database before the template goes to
                                // the identifier.
                                DA.Update(tb);

                                FingerprintInfo item = new FingerprintInfo();
                                item.Tag = input_id;
                                item.FingerIndex = FingerIndex;
                                item.IndexingValue = IndexingValue;
                                item.FingerData = fingerData;

                                // Adding the template in memory makes the new finger identifiable
                                // at once, without pressing "Load Templates".
                                idiRet = IdentWrapper.AddExtractedTemplate(this.acquiredSensorIDForIdentification, item);

                                txtAlert("Item Tag: " + item.Tag.ToString());

                                txtAlert("Item Indexing: " + item.IndexingValue.ToString());

                                txtAlert("DataSize: " + dataSize.ToString());

                                txtAlert("Item FingerData: " + strFingerData);
                            }
                        }
                    }
                }
                finally
                {
                    // Cancelling and marking the ID invalid here means the next enrolment always
                    // starts from a fresh acquisition, even after an error.
                    fpeRet = FpeWrapper.Cancel(this.acquiredSensorIDForReceivingData);
                    this.acquiredSensorIDForReceivingData = IsubUartComWrapper.InvalidSensorID;
                }
            }

            // Restarts identification with the same arguments as "Start Scan"; the event handlers
            // attached there stay subscribed.
            if (this.acquiredSensorIDForIdentification != IsubUartComWrapper.InvalidSensorID)
            {
                idiRet = IdentWrapper.Start(this.acquiredSensorIDForIdentification, SensorTypes.SENSORTYPE_UNDEFINED, cmbmonan.Text, txtmanhanvien.Text, txtmanhanvien_enroll.Text);
                idiRet = IdentWrapper.StartDataReceiving(this.acquiredSensorIDForIdentification, cmbmonan.Text);
                txtAlert("Imgwrapper StartDataReceiving: " + GetIdiResultTypesMessage(idiRet));
            }
        }

        /// <summary>
        /// Replaces the identifier's templates with every BioInfo row; an empty table leaves it
        /// with none.
        /// </summary>
        private void cmdDuyetVanTay_Click(object sender, EventArgs e)
        {
            IdentWrapper.RemoveAllTemplates(this.acquiredSensorIDForIdentification);

            DataSet tb = new DataSet();
            SqlDataAdapter DA = new SqlDataAdapter();

            SqlCommandBuilder CMD = new SqlCommandBuilder(DA);

            DA.SelectCommand = new SqlCommand("select * from BioInfo", this.con);
            DA.Fill(tb);

            foreach (DataRow row in tb.Tables[0].Rows)
            {
                FingerprintInfo item = new FingerprintInfo();
                GetParamsFromTbleRow(row, item);
                IdentWrapper.AddExtractedTemplate(this.acquiredSensorIDForIdentification, item);
            }
            txtAlert("Add Template done");
        }

        /// <summary>
        /// Handles identification results. A success writes the tag into the hidden box, which
        /// triggers the staff lookup; a failure clears it and shows a warning. Other message IDs
        /// only log the sensor line.
        /// </summary>
        private void IdiWrapper_OnReceivedData(IdentEventArgs e)
        {
            txtAlert("");
            txtAlert("Sensor id: " + e.IdentMessage.SensorInfo.SensorID);

            switch (e.IdentMessage.MsgID)
            {
                case IdentMessages.IDENTMSG_IDENTSUCCESS:
                    txtAlert("Tag: " + e.IdentMessage.Tag + " - Score: " + e.IdentMessage.QualityScore.ToString());
                    this.txtmanhanvien_finger.Text = e.IdentMessage.Tag;
                    break;
                case IdentMessages.IDENTMSG_IDENTFAIL:
                    txtAlert("Identified failure");
                    // Clearing the tag does not overwrite the label, because the lookup handler
                    // ignores empty text; the warning set next stays visible.
                    this.txtmanhanvien_finger.Text = "";
                    this.label2.Text = "Kiểm tra lại vân tay";
                    break;
            }

            txtAlert("");
        }

        private void ImgWrapper_OnFingerImageCaptured(ImageCaptureEventArgs e)
        {
            this.picFingerImg.Image = e.FingerImage;
            // Update repaints the picture immediately instead of waiting for the next paint cycle.
            this.picFingerImg.Update();
        }

        /// <summary>
        /// The column names must match BioInfo; Tag is stored as input_id.
        /// </summary>
        private void GetParamsToSaveTbleRow(int Tag, int FingerIndex, int IndexingValue, byte[] FingerData, DataRow tbl)
        {
            tbl["input_id"] = Tag;
            tbl["FingerIndex"] = FingerIndex;
            tbl["IndexingValue"] = IndexingValue;
            tbl["FingerData"] = FingerData;
        }

        /// <summary>
        /// Rebuilds a template from a BioInfo row. input_id must convert to an integer or an
        /// exception propagates, while FingerIndex and IndexingValue fall back to 0 on any
        /// conversion failure. FingerData is assigned the raw cell value.
        /// </summary>
        private void GetParamsFromTbleRow(DataRow tbl, FingerprintInfo item)
        {
            item.Tag = Convert.ToInt32(tbl["input_id"]);
            try
            {
                item.FingerIndex = Convert.ToInt32(tbl["FingerIndex"]);
            }
            catch
            {
                item.FingerIndex = 0;
            }

            try
            {
                item.IndexingValue = Convert.ToInt32(tbl["IndexingValue"]);
            }
            catch
            {
                item.IndexingValue = 0;
            }

            item.FingerData = tbl["FingerData"];
        }

        /// <summary>
        /// Maps an identification result to its enum name for the log; any value not listed becomes
        /// IDIERR_UNKNOWN.
        /// </summary>
        private string GetIdiResultTypesMessage(IdiResultTypes obj)
        {
            string stringName = "";

            switch (obj)
            {
                case IdiResultTypes.IDIERR_INVALID_DEVICE:
                    {
                        stringName = "IDIERR_INVALID_DEVICE";
                        break;
                    }
                case IdiResultTypes.IDIERR_DATA_RECEIVING_INITIALIZED:
                    {
                        stringName = "IDIERR_DATA_RECEIVING_INITIALIZED";
                        break;
                    }
                case IdiResultTypes.IDIERR_INVALID_PARAM:
                    {
                        stringName = "IDIERR_INVALID_PARAM";
                        break;
                    }
                case IdiResultTypes.IDIERR_UNINITIALIZED:
                    {
                        stringName = "IDIERR_UNINITIALIZED";
                        break;
                    }
                case IdiResultTypes.IDIERR_INVALID_PARTIAL_FINGERPRINT:
                    {
                        stringName = "IDIERR_INVALID_PARTIAL_FINGERPRINT";
                        break;
                    }
                case IdiResultTypes.IDIERR_ALREADY_INITIALIZED:
                    {
                        stringName = "IDIERR_ALREADY_INITIALIZED";
                        break;
                    }
                case IdiResultTypes.IDIERR_INVALID_OPERATION:
                    {
                        stringName = "IDIERR_INVALID_OPERATION";
                        break;
                    }
                case IdiResultTypes.IDIERR_INVALID_LICENSE_KEY:
                    {
                        stringName = "IDIERR_INVALID_LICENSE_KEY";
                        break;
                    }
                case IdiResultTypes.IDIERR_OK:
                    {
                        stringName = "IDIERR_OK";
                        break;
                    }
                default:
                    {
                        stringName = "IDIERR_UNKNOWN";
                        break;
                    }
            }

            return stringName;
        }

        /// <summary>
        /// Same mapping for extraction results; unlisted values become FPEERR_UNKNOWN.
        /// </summary>
        private string GetFpeResultTypesMessage(FpeResultTypes obj)
        {
            string stringName = "";

            switch (obj)
            {
                case FpeResultTypes.FPEERR_INVALID_PARAM:
                    {
                        stringName = "FPEERR_INVALID_PARAM";
                        break;
                    }
                case FpeResultTypes.FPEERR_IMAGECAP_ALREADY_INITIALIZED:
                    {
                        stringName = "FPEERR_IMAGECAP_ALREADY_INITIALIZED";
                        break;
                    }
                case FpeResultTypes.FPEERR_ALREADY_INITIALIZED:
                    {
                        stringName = "FPEERR_ALREADY_INITIALIZED";
                        break;
                    }
                case FpeResultTypes.FPEERR_IMAGECAP_NOT_INIT:
                    {
                        stringName = "FPEERR_IMAGECAP_NOT_INIT";
                        break;
                    }
                case FpeResultTypes.FPEERR_NOT_INIT:
                    {
                        stringName = "FPEERR_NOT_INIT";
                        break;
                    }
                case FpeResultTypes.FPEERR_OK:
                    {
                        stringName = "FPEERR_OK";
                        break;
                    }
                default:
                    {
                        stringName = "FPEERR_UNKNOWN";
                        break;
                    }
            }

            return stringName;
        }

        /// <summary>
        /// Same mapping for sensor-library results; unlisted values become ISLERR_UNKNOWN.
        /// </summary>
        private string GetIslResultTypesMessage(IslResultTypes obj)
        {
            string stringName = "";

            switch (obj)
            {
                case IslResultTypes.ISLERR_INVALID_PARAM:
                    {
                        stringName = "ISLERR_INVALID_PARAM";
                        break;
                    }
                case IslResultTypes.ISLERR_ALREADY_INITIALIZED:
                    {
                        stringName = "ISLERR_ALREADY_INITIALIZED";
                        break;
                    }
                case IslResultTypes.ISLERR_OK:
                    {
                        stringName = "ISLERR_OK";
                        break;
                    }
                default:
                    {
                        stringName = "ISLERR_UNKNOWN";
                        break;
                    }
            }

            return stringName;
        }

        /// <summary>
        /// Appends a line with CRLF, then moves focus and the caret to the end and scrolls so the
        /// newest line is visible.
        /// </summary>
        private void txtAlert(string msg)
        {
            this.logTextBox.Text = this.logTextBox.Text + msg + "\r\n";
            this.logTextBox.Focus();
            this.logTextBox.SelectionStart = this.logTextBox.Text.Length;
            this.logTextBox.SelectionLength = 0;
            this.logTextBox.ScrollToCaret();
        }

        /// <summary>
        /// Shows the staff ID for an identified tag. Empty text is skipped, and when TB_CNS has no
        /// matching MaNhanVien the label keeps its previous text.
        /// </summary>
        private void txtmanhanvien_finger_TextChanged(object sender, EventArgs e)
        {
            DataTable tb;
            string query;

            if (this.txtmanhanvien_finger.Text != "")
            {
                query = "select ID from TB_CNS where MaNhanVien='" + this.txtmanhanvien_finger.Text.Replace("'", "''") + "'";
                tb = ketNoi.GetDataTable(query);
                if (tb.Rows.Count > 0)
                {
                    this.label2.Text = "Nhân viên " + Convert.ToString(tb.Rows[0][0]);
                }
            }
        }

        /// <summary>
        /// Shuts the libraries down: cancels and uninitializes extraction, finishes identification,
        /// then terminates image capture and identification. It is called from MainForm_FormClosed.
        /// </summary>
        private void cmdThoat_Click(object sender, EventArgs e)
        {
            FpeWrapper.Cancel(this.acquiredSensorIDForReceivingData);
            FpeWrapper.Uninit();
            IdentWrapper.Finish(this.acquiredSensorIDForIdentification);
            ImageCapWrapper.TerminateLib();
            IdentWrapper.TerminateLib();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            cmdThoat_Click(sender, e);
        }

        /// <summary>
        /// Each edit to the combo text reruns the MONAN lookup, so the name boxes follow what is
        /// typed or selected.
        /// </summary>
        private void cmbmonan_TextChanged(object sender, EventArgs e)
        {
            LayThongTin();
        }
    }
}
