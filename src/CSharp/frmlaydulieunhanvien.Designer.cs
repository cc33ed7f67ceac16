namespace CSharp
{
	using DevComponents.DotNetBar;
	using DevComponents.DotNetBar.Controls;
	using System;
	using System.ComponentModel;
	using System.Data;
	using System.Drawing;
	using System.Windows.Forms;

	public class frmlaydulieunhanvien : OfficeForm
	{
		public string TAIKHOAN_tim;

		public GetString GetData;

		private Panel pnlThaoTac;

		private Panel pnlTimKiem;

		private Panel pnlLuoi;

		private DataGridViewX dgvNhanVien;

		private ComboBoxEx cboNhomTaiKhoan;

		private TextBoxX txtTaiKhoan;

		private ButtonX btnChon;

		private CauHinhSerVer_version2.clsKetNoi ketNoi = new CauHinhSerVer_version2.clsKetNoi();

		private IContainer components = null;

		public frmlaydulieunhanvien()
		{
			InitializeComponent();
		}

		private void LoadNhomTaiKhoan()
		{
			try
			{
				string cmdText = "SELECT DISTINCT NHOMTAIKHOAN FROM dbo.tnv where NHOMTAIKHOAN='Pharmacist'";
				DataTable dataTable = ketNoi.GetDataTable(cmdText);
				cboNhomTaiKhoan.DataSource = dataTable;
				cboNhomTaiKhoan.DisplayMember = "NHOMTAIKHOAN";
				cboNhomTaiKhoan.ValueMember = "NHOMTAIKHOAN";
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Trung tâm ảnh cho pos code:: Lỗi load form");
			}
		}

		private void TimNhanVien()
		{
			try
			{
				string cmdText = "Select * from dbo.tnv where dbo.tnv.NHOMTAIKHOAN = '" + cboNhomTaiKhoan.Text.Replace("'", "''")
					+ "' and ( dbo.tnv.TENNV  like N'%" + txtTaiKhoan.Text.Replace("'", "''") + "%')";
				DataTable dataTable = ketNoi.GetDataTable(cmdText);
				if (dataTable.Rows.Count > 0)
				{
					dgvNhanVien.DataSource = dataTable;
				}
				else
				{
					dgvNhanVien.DataSource = null;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Trung tâm ảnh cho pos code:: Lỗi load form");
			}
		}

		private void frmlaydulieunhanvien_Load(object sender, EventArgs e)
		{
			LoadNhomTaiKhoan();
			TimNhanVien();
		}

		private void txtTaiKhoan_TextChanged(object sender, EventArgs e)
		{
			TimNhanVien();
		}

		private void cboNhomTaiKhoan_SelectedIndexChanged(object sender, EventArgs e)
		{
			TimNhanVien();
		}

		private void btnChon_Click(object sender, EventArgs e)
		{
			if (dgvNhanVien.CurrentRow == null)
			{
				return;
			}
			string chuoi = Convert.ToString(dgvNhanVien.CurrentRow.Cells[0].Value);
			if (GetData != null)
			{
				GetData(chuoi);
			}
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			DataGridViewCellStyle dataGridViewCellStyle = new DataGridViewCellStyle();
			pnlThaoTac = new Panel();
			btnChon = new ButtonX();
			cboNhomTaiKhoan = new ComboBoxEx();
			pnlTimKiem = new Panel();
			txtTaiKhoan = new TextBoxX();
			pnlLuoi = new Panel();
			dgvNhanVien = new DataGridViewX();
			pnlThaoTac.SuspendLayout();
			pnlTimKiem.SuspendLayout();
			pnlLuoi.SuspendLayout();
			((ISupportInitialize)dgvNhanVien).BeginInit();
			this.SuspendLayout();
			pnlThaoTac.Controls.Add(btnChon);
			pnlThaoTac.Controls.Add(pnlTimKiem);
			pnlThaoTac.Controls.Add(cboNhomTaiKhoan);
			pnlThaoTac.Dock = DockStyle.Top;
			pnlThaoTac.Location = new System.Drawing.Point(0, 0);
			pnlThaoTac.Name = "pnl_thaotac";
			pnlThaoTac.Size = new System.Drawing.Size(706, 34);
			pnlThaoTac.TabIndex = 0;
			btnChon.AccessibleRole = AccessibleRole.PushButton;
			btnChon.ColorTable = eButtonColor.OrangeWithBackground;
			btnChon.Location = new System.Drawing.Point(564, 4);
			btnChon.Name = "btn_XuLyTaiKhoan";
			btnChon.Size = new System.Drawing.Size(135, 27);
			btnChon.Style = eDotNetBarStyle.Office2010;
			btnChon.TabIndex = 1;
			btnChon.Text = "&Chọn";
			btnChon.Click += new EventHandler(btnChon_Click);
			cboNhomTaiKhoan.DisplayMember = "TENNV";
			cboNhomTaiKhoan.Dock = DockStyle.Left;
			cboNhomTaiKhoan.DrawMode = DrawMode.OwnerDrawVariable;
			cboNhomTaiKhoan.DropDownStyle = ComboBoxStyle.DropDown;
			cboNhomTaiKhoan.FormattingEnabled = false;
			cboNhomTaiKhoan.ItemHeight = 35;
			cboNhomTaiKhoan.Location = new System.Drawing.Point(0, 4);
			cboNhomTaiKhoan.Name = "cbo_TenTaiKhoan";
			cboNhomTaiKhoan.Size = new System.Drawing.Size(243, 27);
			cboNhomTaiKhoan.Style = eDotNetBarStyle.Office2010;
			cboNhomTaiKhoan.TabIndex = 2;
			cboNhomTaiKhoan.SelectedIndexChanged += new EventHandler(cboNhomTaiKhoan_SelectedIndexChanged);
			pnlTimKiem.Controls.Add(txtTaiKhoan);
			pnlTimKiem.Dock = DockStyle.Fill;
			pnlTimKiem.Location = new System.Drawing.Point(245, 0);
			pnlTimKiem.Name = "Panel4";
			pnlTimKiem.Size = new System.Drawing.Size(318, 34);
			pnlTimKiem.TabIndex = 0;
			txtTaiKhoan.Border.Class = "FilterTaiKhoan";
			txtTaiKhoan.Border.CornerType = eCornerType.Square;
			txtTaiKhoan.Dock = DockStyle.Fill;
			txtTaiKhoan.Location = new System.Drawing.Point(0, 0);
			txtTaiKhoan.Name = "txt_TaiKhoan";
			txtTaiKhoan.Size = new System.Drawing.Size(318, 27);
			txtTaiKhoan.TabIndex = 0;
			txtTaiKhoan.WatermarkText = "Nhập tên hoặc tài khoản";
			txtTaiKhoan.TextChanged += new EventHandler(txtTaiKhoan_TextChanged);
			pnlLuoi.Controls.Add(dgvNhanVien);
			pnlLuoi.Dock = DockStyle.Fill;
			pnlLuoi.Location = new System.Drawing.Point(0, 38);
			pnlLuoi.Name = "Panel5";
			pnlLuoi.Size = new System.Drawing.Size(706, 333);
			pnlLuoi.TabIndex = 0;
			dgvNhanVien.AllowUserToAddRows = false;
			dgvNhanVien.AllowUserToDeleteRows = false;
			dgvNhanVien.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			dgvNhanVien.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			dataGridViewCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
			dataGridViewCellStyle.BackColor = SystemColors.Control;
			dataGridViewCellStyle.Font = new Font("Times New Roman", 14f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			dataGridViewCellStyle.ForeColor = SystemColors.WindowText;
			dataGridViewCellStyle.SelectionBackColor = SystemColors.Highlight;
			dataGridViewCellStyle.SelectionForeColor = SystemColors.WindowText;
			dataGridViewCellStyle.WrapMode = DataGridViewTriState.True;
			dgvNhanVien.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle;
			dgvNhanVien.Dock = DockStyle.Fill;
			dgvNhanVien.GridColor = Color.FromArgb(224, 238, 238);
			dgvNhanVien.Location = new System.Drawing.Point(0, 0);
			dgvNhanVien.ReadOnly = true;
			dgvNhanVien.Name = "data4grid";
			dgvNhanVien.RowHeadersVisible = false;
			dgvNhanVien.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			dgvNhanVien.Size = new System.Drawing.Size(706, 333);
			dgvNhanVien.TabIndex = 2;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(706, 371);
			this.Controls.Add(pnlLuoi);
			this.Controls.Add(pnlThaoTac);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "frmWhiteUserPass";
			this.StartPosition = FormStartPosition.Manual;
			this.Text = "Chọn tên nhân viên";
			this.Load += new EventHandler(frmlaydulieunhanvien_Load);
			pnlThaoTac.ResumeLayout(false);
			pnlTimKiem.ResumeLayout(false);
			pnlLuoi.ResumeLayout(false);
			((ISupportInitialize)dgvNhanVien).EndInit();
			this.ResumeLayout(true);
		}

		public delegate void GetString(string chuoi1);
	}
}
