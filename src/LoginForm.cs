/*
 * Runs the sign-in window. It pre-fills the remembered server, database and login from a text file
 * beside the executable and shows the assembly's version. It builds a SQL Server connection string
 * from the four boxes and opens it when the button is clicked or Enter is pressed in the password
 * box. On success it rewrites the file and hands the open connection to MainForm as a modal
 * dialog. Closing that dialog closes this window too.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NuGet.Versioning;
using System.Management;

namespace ConexionBD
{
    public class LoginForm : Form
    {
        private TextBox txtServidor;
        private TextBox txtBaseDatos;
        private TextBox txtUsuario;
        private TextBox txtContrasena;
        private Button btnConectar;
        private Label lblConectar;
        private PictureBox picCerrar;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        private PictureBox pictureBox3;
        private PictureBox pictureBox4;
        private Label lblAcceder;
        private Label lblVersion;
        /// <summary>
        /// Set in LoginForm_Load to the informational version with any "+..." suffix removed. Only
        /// used to fill lblVersion.
        /// </summary>
        private string versionInformational;

        [DllImport("Gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(
            int nLeftRect,   // x-coordinate of upper-left corner
            int nTopRect,    // y-coordinate of upper-left corner
            int nRightRect,  // x-coordinate of lower-right corner
            int nBottomRect, // y-coordinate of lower-right corner
            int nWidthEllipse, // width of ellipse
            int nHeightEllipse  // height of ellipse
        );

        /// <summary>
        /// One value per line: server, database, login. Lines beyond the third are ignored on load.
        /// </summary>
        private readonly string rutaConfig = Path.Combine(Application.StartupPath, "last.cnf");

        public LoginForm()
        {
            InitializeComponent();
            // PreviewKeyDown sees Enter in the single-line password box, so pressing Enter there
            // runs the same path as clicking Conectar.
            txtContrasena.PreviewKeyDown += new PreviewKeyDownEventHandler(txtContrasena_PreviewKeyDown);
            this.Load += new EventHandler(LoginForm_Load);
            this.Shown += new EventHandler(LoginForm_Shown);
        }

        /// <summary>
        /// Rebuilds the window's Region on every paint from the current Width and Height, so the
        /// rounded clip follows any size change. Each arc has a 30-pixel diameter. With Width 940,
        /// the top-right arc spans x 910 to 940.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int radius = 30;

            using GraphicsPath path = new GraphicsPath();
            path.AddArc(0, 0, radius, radius, 180, 90);
            path.AddArc(this.Width - radius, 0, radius, radius, 270, 90);
            path.AddArc(this.Width - radius, this.Height - radius, radius, radius, 0, 90);
            path.AddArc(0, this.Height - radius, radius, radius, 90, 90);
            path.CloseAllFigures();

            this.Region = new Region(path);
        }

        private void LoginForm_Load(object sender, EventArgs e)
        {
            try
            {
                if (File.Exists(rutaConfig))
                {
                    // A file with fewer lines fills only the leading boxes. For example, a single
                    // line sets only the server.
                    var lineas = File.ReadAllLines(rutaConfig);
                    if (lineas.Length >= 1) txtServidor.Text = lineas[0];
                    if (lineas.Length >= 2) txtBaseDatos.Text = lineas[1];
                    if (lineas.Length >= 3) txtUsuario.Text = lineas[2];
                }

                this.FormBorderStyle = FormBorderStyle.None;
                this.BackColor = Color.White;
                this.lblAcceder.BringToFront();

                var assembly = Assembly.GetExecutingAssembly();
                versionInformational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0] ?? "0.0.0.0";
                this.lblVersion.Text = $"v{versionInformational}";
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo cargar la configuración previa.\n\n" + ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void LoginForm_Shown(object sender, EventArgs e)
        {
            // Si ya hay usuario, enfoca contraseña para agilizar
            if (txtUsuario.Text.Length > 0) txtContrasena.Focus();
            // Runs after the first display, so the window appears with a fixed border and no
            // minimize or maximize buttons.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
        }

        private void txtContrasena_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                btnConectar_Click(this, new EventArgs());
            }
        }

        private void btnConectar_Click(object sender, EventArgs e)
        {
            string servidor = txtServidor.Text.Trim();
            string baseDatos = txtBaseDatos.Text.Trim();
            string usuario = txtUsuario.Text.Trim();
            // The password is not trimmed, so leading or trailing spaces stay part of it.
            string contrasena = txtContrasena.Text;

            // The builder quotes values containing characters such as ';' or '=', so they cannot
            // split the connection string.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = servidor,
                InitialCatalog = baseDatos,
                UserID = usuario,
                Password = contrasena
            };
            string cadenaConexion = builder.ConnectionString;
            SqlConnection conexion = new SqlConnection(cadenaConexion);

            try
            {
                // Throws on a bad server, database or credentials. Nothing below it in the try
                // block runs then, and the settings file stays unchanged.
                conexion.Open();

                // Guardar/actualizar configuración (sin guardar contraseña)
                File.WriteAllLines(rutaConfig, new[] { servidor, baseDatos, usuario, "" });

                // Ocultar login y abrir principal
                this.Hide();
                using (var mainForm = new MainForm(conexion))
                {
                    // Blocks until MainForm closes. The hidden login window is then closed.
                    mainForm.ShowDialog();
                }
                this.Close();
            }
            catch (Exception ex)
            {
                // Also reached if writing the settings file or running MainForm throws. The
                // connection is then open, so the text says so, and the login window shows again.
                this.Show();
                MessageBox.Show((conexion.State == ConnectionState.Open
                                    ? "Se conectó a la base de datos, pero se produjo un error.\n\n"
                                    : "No se pudo conectar a la base de datos.\n\n") + ex.Message,
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Nota: importante NO cerrar, para que puedas corregir datos
            }
        }

        private void picCerrar_Click(object sender, EventArgs e)
        {
            // This borderless window's only close control, since ControlBox is false.
            this.Close();
        }

        /// <summary>
        /// Lays out the controls at fixed pixel positions in a 940×688 client area. Border and
        /// rounded shape are adjusted later by Load, Shown and OnPaint.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LoginForm));
            this.txtServidor = new TextBox();
            this.txtBaseDatos = new TextBox();
            this.txtUsuario = new TextBox();
            this.txtContrasena = new TextBox();
            this.btnConectar = new Button();
            this.picCerrar = new PictureBox();
            this.pictureBox1 = new PictureBox();
            this.pictureBox2 = new PictureBox();
            this.pictureBox3 = new PictureBox();
            this.pictureBox4 = new PictureBox();
            this.lblAcceder = new Label();
            this.lblVersion = new Label();
            ((ISupportInitialize)this.picCerrar).BeginInit();
            ((ISupportInitialize)this.pictureBox1).BeginInit();
            ((ISupportInitialize)this.pictureBox2).BeginInit();
            ((ISupportInitialize)this.pictureBox3).BeginInit();
            ((ISupportInitialize)this.pictureBox4).BeginInit();
            this.SuspendLayout();
            //
            // txtServidor
            //
            this.txtServidor.BackColor = Color.White;
            this.txtServidor.BorderStyle = BorderStyle.FixedSingle;
            this.txtServidor.Font = new Font("Inter", 16F, FontStyle.Bold);
            this.txtServidor.ForeColor = Color.Black;
            this.txtServidor.Location = new Point(276, 259);
            this.txtServidor.Name = "txtServidor";
            this.txtServidor.PlaceholderText = "Servidor";
            this.txtServidor.Size = new Size(400, 40);
            this.txtServidor.TabIndex = 0;
            //
            // txtBaseDatos
            //
            this.txtBaseDatos.BorderStyle = BorderStyle.FixedSingle;
            this.txtBaseDatos.Font = new Font("Inter", 15.75F, FontStyle.Bold);
            this.txtBaseDatos.Location = new Point(276, 312);
            this.txtBaseDatos.Name = "txtBaseDatos";
            this.txtBaseDatos.PlaceholderText = "Base de Datos";
            this.txtBaseDatos.Size = new Size(400, 39);
            this.txtBaseDatos.TabIndex = 1;
            //
            // txtUsuario
            //
            this.txtUsuario.BorderStyle = BorderStyle.FixedSingle;
            this.txtUsuario.Font = new Font("Inter", 15.75F, FontStyle.Bold);
            this.txtUsuario.Location = new Point(276, 365);
            this.txtUsuario.Name = "txtUsuario";
            this.txtUsuario.PlaceholderText = "Usuario administrador SQL";
            this.txtUsuario.Size = new Size(400, 39);
            this.txtUsuario.TabIndex = 2;
            //
            // txtContrasena
            //
            this.txtContrasena.BorderStyle = BorderStyle.FixedSingle;
            this.txtContrasena.Font = new Font("Inter", 15.75F, FontStyle.Bold);
            this.txtContrasena.Location = new Point(276, 418);
            this.txtContrasena.Name = "txtContrasena";
            this.txtContrasena.PlaceholderText = "Contraseña";
            this.txtContrasena.Size = new Size(400, 39);
            this.txtContrasena.TabIndex = 3;
            this.txtContrasena.UseSystemPasswordChar = true;
            //
            // btnConectar
            //
            this.btnConectar.BackColor = Color.FromArgb(2, 30, 115);
            this.btnConectar.FlatAppearance.BorderSize = 0;
            this.btnConectar.FlatStyle = FlatStyle.Flat;
            this.btnConectar.Font = new Font("Inter", 12F, FontStyle.Bold);
            this.btnConectar.ForeColor = Color.White;
            this.btnConectar.Location = new Point(276, 495);
            this.btnConectar.Margin = new Padding(0);
            this.btnConectar.Name = "btnConectar";
            this.btnConectar.Size = new Size(400, 53);
            this.btnConectar.TabIndex = 4;
            this.btnConectar.Text = "Conectar";
            this.btnConectar.UseVisualStyleBackColor = false;
            this.btnConectar.Click += new EventHandler(this.btnConectar_Click);
            //
            // picCerrar
            //
            this.picCerrar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.picCerrar.Cursor = Cursors.Hand;
            this.picCerrar.Image = (Image)resources.GetObject("picCerrar.Image");
            this.picCerrar.InitialImage = (Image)resources.GetObject("picCerrar.InitialImage");
            this.picCerrar.Location = new Point(900, 12);
            this.picCerrar.Name = "picCerrar";
            this.picCerrar.Size = new Size(24, 24);
            this.picCerrar.SizeMode = PictureBoxSizeMode.Zoom;
            this.picCerrar.TabIndex = 999;
            this.picCerrar.TabStop = false;
            this.picCerrar.Click += new EventHandler(this.picCerrar_Click);
            //
            // pictureBox1
            //
            this.pictureBox1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
            this.pictureBox1.InitialImage = (Image)resources.GetObject("pictureBox1.InitialImage");
            this.pictureBox1.Location = new Point(-1, 126);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(942, 45);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 1000;
            this.pictureBox1.TabStop = false;
            //
            // pictureBox2
            //
            this.pictureBox2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.pictureBox2.Image = (Image)resources.GetObject("pictureBox2.Image");
            this.pictureBox2.InitialImage = (Image)resources.GetObject("pictureBox2.InitialImage");
            this.pictureBox2.Location = new Point(573, -9);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new Size(309, 111);
            this.pictureBox2.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox2.TabIndex = 1001;
            this.pictureBox2.TabStop = false;
            //
            // pictureBox3
            //
            this.pictureBox3.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.pictureBox3.Image = (Image)resources.GetObject("pictureBox3.Image");
            this.pictureBox3.InitialImage = (Image)resources.GetObject("pictureBox3.InitialImage");
            this.pictureBox3.Location = new Point(29, 584);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new Size(309, 111);
            this.pictureBox3.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox3.TabIndex = 1002;
            this.pictureBox3.TabStop = false;
            //
            // pictureBox4
            //
            this.pictureBox4.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.pictureBox4.Image = (Image)resources.GetObject("pictureBox4.Image");
            this.pictureBox4.InitialImage = (Image)resources.GetObject("pictureBox4.InitialImage");
            this.pictureBox4.Location = new Point(45, 38);
            this.pictureBox4.Name = "pictureBox4";
            this.pictureBox4.Size = new Size(190, 112);
            this.pictureBox4.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox4.TabIndex = 1003;
            this.pictureBox4.TabStop = false;
            //
            // lblAcceder
            //
            this.lblAcceder.Font = new Font("Inter", 18F, FontStyle.Bold);
            this.lblAcceder.ForeColor = Color.FromArgb(2, 30, 115);
            this.lblAcceder.Location = new Point(82, 187);
            this.lblAcceder.Name = "lblAcceder";
            this.lblAcceder.Size = new Size(800, 40);
            this.lblAcceder.TabIndex = 0;
            this.lblAcceder.Text = "Conexión a la base de datos";
            this.lblAcceder.TextAlign = ContentAlignment.MiddleCenter;
            //
            // lblVersion
            //
            this.lblVersion.Font = new Font("Inter", 8.25F, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.lblVersion.ForeColor = Color.FromArgb(2, 30, 115);
            this.lblVersion.Location = new Point(859, 647);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new Size(69, 32);
            this.lblVersion.TabIndex = 1004;
            this.lblVersion.Text = "v0.0.0.0";
            this.lblVersion.TextAlign = ContentAlignment.MiddleRight;
            //
            // LoginForm
            //
            this.BackColor = Color.White;
            this.ClientSize = new Size(940, 688);
            this.ControlBox = false;
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.pictureBox4);
            this.Controls.Add(this.pictureBox3);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.picCerrar);
            this.Controls.Add(this.txtServidor);
            this.Controls.Add(this.txtBaseDatos);
            this.Controls.Add(this.txtUsuario);
            this.Controls.Add(this.txtContrasena);
            this.Controls.Add(this.btnConectar);
            this.Controls.Add(this.lblAcceder);
            this.Font = new Font("Inter", 8F);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoginForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            ((ISupportInitialize)this.picCerrar).EndInit();
            ((ISupportInitialize)this.pictureBox1).EndInit();
            ((ISupportInitialize)this.pictureBox2).EndInit();
            ((ISupportInitialize)this.pictureBox3).EndInit();
            ((ISupportInitialize)this.pictureBox4).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
