/*
 * Main application window: a fixed banner on top, a left menu and a content panel whose single
 * child is swapped between the process control, a loading animation and an embedded browser. The
 * process control is created once and reports the path of each generated JSON, which the results
 * and folder buttons reuse; if that path is missing they fall back to the ASH_*.json file whose
 * full path sorts last as text in BaseFolder. A finished process sets a flag that flashes the
 * taskbar until the window is next activated. On resize the banner height follows the width at a
 * fixed ratio, and logo images are painted over it on every repaint.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace ConexionBD
{
    /// <summary>
    /// Holds the open SqlConnection only to pass it to the process control; the form never opens or
    /// closes it.
    /// </summary>
    public class MainForm : Form
    {
        private SqlConnection conexion;
        /// <summary>
        /// Set by the process control's JsonGenerado event; the file may be deleted later, so every
        /// reader checks File.Exists before using it.
        /// </summary>
        private string rutaUltimoJson;
        /// <summary>
        /// Created lazily on the first menu click and never disposed by panel swaps, so a running
        /// process and its screen state survive switching to the browser and back.
        /// </summary>
        private UserControlProceso controlProceso;
        private PictureBox picLoader;
        /// <summary>
        /// Set when the process finishes; MainForm_Activated reads it so the taskbar flash is
        /// stopped only once, on the next activation.
        /// </summary>
        private bool necesitaApagarAttention = false;

        private IContainer components;
        private Panel panelMenu;
        private Panel panelContenido;
        private Panel panelSuperior;
        private PictureBox imgTopBanner;
        internal Button btnEjecutarProceso;
        private Button btnProcesarResultados;
        private Button btnAbrirCarpeta;
        private Button btnCerrar;

        public string Version { get; set; }
        internal string BaseFolder { get; set; }
        /// <summary>
        /// Width-to-height ratio of the 1024x107 banner; a client width of 2048 gives a banner 214
        /// pixels high.
        /// </summary>
        private readonly float bannerAspectRatio = 1024f / 107f;

        /// <summary>
        /// Handlers are attached only after InitializeComponent, because they reference controls it
        /// creates.
        /// </summary>
        public MainForm(SqlConnection conexionActiva)
        {
            try
            {
                conexion = conexionActiva;
                InitializeComponent();
                this.Load += MainForm_Load;
                this.Resize += MainForm_Resize;

                this.FormClosing += MainForm_FormClosing;
                this.Activated += MainForm_Activated;

                this.BackColor = Color.White;
                if (controlProceso != null)
                {
                    controlProceso.NotificarAtencionFinal += () =>
                    {
                        TaskbarNotifier.Attention(this);
                        necesitaApagarAttention = true;
                    };
                }

                imgTopBanner.Paint += ImgTopBanner_Paint;
                var attr = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                // Keeps the text before '+', so "1.4.0+abc123" becomes "1.4.0"; a missing
                // attribute or value gives "desconocida".
                Version = attr?.InformationalVersion?.Split('+')[0] ?? "desconocida";
                this.Text = "RalveRen - Versión " + Version;

                // Not created here; the button handlers call Directory.CreateDirectory before
                // reading from it.
                BaseFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "AHORA",
                    "RalveRen"
                );
            }
            catch (Exception ex)
            {
                // The exception is only shown, so the form still opens, possibly with later steps
                // such as BaseFolder left unset.
                MessageBox.Show(ex.Message, "Error en constructor MainForm", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancels both the token source and the running SQL command so a query in progress
            // stops when the window closes; the null-conditional calls cover a process that was
            // never opened or started.
            controlProceso?.TokenFuente?.Cancel();
            controlProceso?.ComandoActual?.Cancel();
        }

        private void MainForm_Activated(object sender, EventArgs e)
        {
            if (necesitaApagarAttention)
            {
                // Stops the flash first, then sets the Ok state, so the taskbar button is left
                // showing a finished status rather than cleared.
                TaskbarNotifier.StopAttention(this);
                necesitaApagarAttention = false;
                TaskbarNotifier.Ok(this);
            }
        }

        /// <summary>
        /// Reloads the images from disk on every repaint and disposes them at the end of the block,
        /// so each paint reads the files again.
        /// </summary>
        private void ImgTopBanner_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                using Image imgLogo = Image.FromFile(Path.Combine(Application.StartupPath, "Resources", "LogoAhora.png"));

                // Logo blanco (lado derecho)
                using Image imgLogoBlanco = Image.FromFile(Path.Combine(Application.StartupPath, "Resources", "LogoAhoraBlanco.png"));
                if (imgLogoBlanco != null)
                {
                    float logoAspect = (float)imgLogoBlanco.Width / imgLogoBlanco.Height;
                    // Integer division: a panel 150 pixels high gives 75 - 30 = 45 pixels of logo
                    // height, drawn from y = 50.
                    int logoHeight = panelSuperior.Height / 2 - panelSuperior.Height / 5;
                    int logoWidth = (int)(logoHeight * logoAspect);
                    // Right-aligned, with a margin of one thirtieth of the panel width; the width
                    // follows the image's own aspect ratio.
                    int logoX = imgTopBanner.Width - logoWidth - panelSuperior.Width / 30;
                    int logoY = panelSuperior.Height / 3;
                    e.Graphics.DrawImage(imgLogoBlanco, logoX, logoY, logoWidth, logoHeight);
                }

                using Image imgTitulo = Image.FromFile(Path.Combine(Application.StartupPath, "Resources", "TítuloAHS.png"));
                if (imgTitulo != null)
                {
                    float tituloAspect = (float)imgTitulo.Width / imgTitulo.Height;
                    // Smaller than the logo: 150 pixels of panel give 75 - 37 = 38 pixels of title
                    // height, left margin width/30.
                    int tituloHeight = panelSuperior.Height / 2 - panelSuperior.Height / 4;
                    int tituloWidth = (int)(tituloHeight * tituloAspect);
                    int tituloX = panelSuperior.Width / 30;
                    int tituloY = panelSuperior.Height / 3;
                    e.Graphics.DrawImage(imgTitulo, tituloX, tituloY, tituloWidth, tituloHeight);
                }
            }
            catch (Exception ex)
            {
                // Se quita el evento para que el repintado tras la caja de error no repita el mismo error
                imgTopBanner.Paint -= ImgTopBanner_Paint;
                MessageBox.Show(ex.Message, "Error en ImgTopBanner_Paint", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            try
            {
                int nuevoAncho = this.ClientSize.Width;
                // A client width of 1024 gives 1024 / (1024/107) = 107 pixels, the banner's own
                // height.
                int nuevoAlto = (int)(nuevoAncho / bannerAspectRatio);
                imgTopBanner.Width = nuevoAncho;
                imgTopBanner.Height = nuevoAlto;
                panelSuperior.Height = nuevoAlto;

                // si quieres que 'panelSuperior' siga la misma altura que imgTopBanner:
                panelSuperior.Height = nuevoAlto;

                imgTopBanner.Size = new Size(nuevoAncho, nuevoAlto);

                // Makes the panel taller than the banner by one twenty-fifth of the outer form
                // height (768 gives 30 pixels), leaving a white strip below it.
                int incrementoEnPixeles = this.Height / 25;
                panelSuperior.Height = panelSuperior.Height + incrementoEnPixeles;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error en MainForm_Resize", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Hover/Click en menú
                Color menuHover = Color.FromArgb(230, 240, 255);
                Color menuDown = Color.FromArgb(210, 225, 250);
                btnEjecutarProceso.FlatAppearance.MouseOverBackColor = menuHover;
                btnEjecutarProceso.FlatAppearance.MouseDownBackColor = menuDown;
                btnProcesarResultados.FlatAppearance.MouseOverBackColor = menuHover;
                btnProcesarResultados.FlatAppearance.MouseDownBackColor = menuDown;
                btnAbrirCarpeta.FlatAppearance.MouseOverBackColor = menuHover;
                btnAbrirCarpeta.FlatAppearance.MouseDownBackColor = menuDown;

                // Hover/Click en botón cerrar
                Color cerrarHover = Color.FromArgb(255, 235, 235);
                Color cerrarDown = Color.FromArgb(250, 215, 215);
                btnCerrar.FlatAppearance.MouseOverBackColor = cerrarHover;
                btnCerrar.FlatAppearance.MouseDownBackColor = cerrarDown;

                // Built once and kept in a field; later Controls.Clear calls detach it but do not
                // dispose it, so it can be re-added each time the browser is opened.
                picLoader = new PictureBox
                {
                    SizeMode = PictureBoxSizeMode.CenterImage,
                    Dock = DockStyle.Fill,
                    BackColor = Color.White,
                    Image = Image.FromFile(Path.Combine(
                        Application.StartupPath, "Resources", "loadingWeb.gif")),
                    Visible = false
                };
                panelContenido.Controls.Add(picLoader);
                picLoader.BringToFront();
                // Applies the ratio-based banner layout once at startup, since Resize may not fire
                // before the form is first shown.
                MainForm_Resize(sender, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error en MainForm_Load", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnEjecutarProceso_Click(object sender, EventArgs e)
        {
            try
            {
                if (controlProceso == null)
                {
                    // The form instance, not just the control, is what keeps the connection
                    // shared; a new instance would lose the JsonGenerado path already recorded.
                    controlProceso = new UserControlProceso(conexion);
                    controlProceso.Dock = DockStyle.Fill;
                    controlProceso.JsonGenerado += (ruta) => rutaUltimoJson = ruta;
                    controlProceso.NotificarAtencionFinal += () =>
                    {
                        TaskbarNotifier.Attention(this);
                    };
                    controlProceso.ProcesoFinalizadoCorrectamente += () =>
                    {
                        // Relabels the first menu button once the process succeeds; the label is
                        // never set back.
                        btnEjecutarProceso.Text = "Informe Resultados";
                        necesitaApagarAttention = true;
                    };
                }

                // Controls.Clear only detaches, so any WebView2 is disposed explicitly to release
                // its browser process; the process control is left alive for reuse.
                foreach (var anterior in panelContenido.Controls.OfType<WebView2>().ToList()) anterior.Dispose();
                panelContenido.Controls.Clear();
                panelContenido.Controls.Add(controlProceso);
                // Removes any taskbar state left by an earlier process run when its panel is shown
                // again.
                TaskbarNotifier.Clear(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar el panel de proceso:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void BtnProcesarResultados_Click(object sender, EventArgs e)
        {
            try
            {
                // Fallback search: the newest name by descending text order wins and is cached in
                // rutaUltimoJson; with no match the user is told and nothing in the panel changes.
                if (string.IsNullOrEmpty(rutaUltimoJson) || !File.Exists(rutaUltimoJson))
                {
                    Directory.CreateDirectory(BaseFolder);

                    string ultimoArchivo = Directory.GetFiles(BaseFolder, "ASH_*.json")
                                                    .OrderByDescending(f => f)
                                                    .FirstOrDefault();

                    if (ultimoArchivo != null)
                        rutaUltimoJson = ultimoArchivo;
                    else
                    {
                        MessageBox.Show("No se ha generado aún ningún archivo JSON.",
                                        "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                foreach (var anterior in panelContenido.Controls.OfType<WebView2>().ToList()) anterior.Dispose();
                panelContenido.Controls.Clear();
                // Clear removed the loader too, so it is re-added and shown until the browser
                // reports initialization complete.
                panelContenido.Controls.Add(picLoader);
                picLoader.Visible = true;
                picLoader.BringToFront();

                var navegador = new WebView2
                {
                    Dock = DockStyle.Fill
                };

                navegador.CoreWebView2InitializationCompleted += (s, args) =>
                {
                    picLoader.Visible = false;
                };

                panelContenido.Controls.Add(navegador);
                navegador.BringToFront();

                // Source must be set only after the core has been created; as an async void
                // handler, an exception here is caught by the surrounding try, not by the caller.
                await navegador.EnsureCoreWebView2Async();

                // Opens a fixed web address; the JSON path found above is not passed to the page.
                navegador.Source = new Uri(
                    "https://chatgpt.com/g/GPT_ID_PLACEHOLDER");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al procesar resultados:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnAbrirCarpeta_Click(object sender, EventArgs e)
        {
            try
            {
                Directory.CreateDirectory(BaseFolder);
                if (!string.IsNullOrEmpty(rutaUltimoJson) && File.Exists(rutaUltimoJson))
                {
                    // The path is quoted so that explorer selects the file even when folders
                    // contain spaces.
                    Process.Start("explorer.exe", "/select,\"" + rutaUltimoJson + "\"");
                }
                else
                {
                    // Intentamos localizar algún JSON ya generado
                    string ultimoArchivo = Directory.GetFiles(BaseFolder, "ASH_*.json")
                                                    .OrderByDescending(f => f)
                                                    .FirstOrDefault();
                    if (!string.IsNullOrEmpty(ultimoArchivo))
                    {
                        Process.Start("explorer.exe", "/select,\"" + ultimoArchivo + "\"");
                    }
                    else
                    {
                        // Si no existe ningún JSON, abrimos simplemente la carpeta base
                        Process.Start("explorer.exe", BaseFolder);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al intentar abrir la carpeta:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnCerrar_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("¿Desea cerrar la aplicación?", "Confirmación",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Closing raises FormClosing, which cancels any running process before the form
                // goes away.
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
            // The GIF from Image.FromFile is not tracked by components and may already be detached
            // from the panel, so its image is released here.
            if (disposing) picLoader?.Image?.Dispose();
        }

        /// <summary>
        /// Designer layout; panelContenido (Fill) is added before panelMenu (Left) and
        /// panelSuperior (Top), and because later-added controls are docked first, the content
        /// panel takes only the space the other two leave.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            panelSuperior = new Panel();
            imgTopBanner = new PictureBox();
            panelMenu = new Panel();
            btnAbrirCarpeta = new Button();
            btnProcesarResultados = new Button();
            btnEjecutarProceso = new Button();
            btnCerrar = new Button();
            panelContenido = new Panel();
            panelSuperior.SuspendLayout();
            ((ISupportInitialize)imgTopBanner).BeginInit();
            panelMenu.SuspendLayout();
            SuspendLayout();
            // 
            // panelSuperior
            // 
            panelSuperior.BackColor = Color.White;
            panelSuperior.Controls.Add(imgTopBanner);
            panelSuperior.Dock = DockStyle.Top;
            panelSuperior.Location = new Point(0, 0);
            panelSuperior.Name = "panelSuperior";
            panelSuperior.Padding = new Padding(15, 5, 10, 5);
            panelSuperior.Size = new Size(1024, 104);
            panelSuperior.TabIndex = 2;
            // 
            // imgTopBanner
            // 
            imgTopBanner.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            imgTopBanner.Image = (Image)resources.GetObject("imgTopBanner.Image");
            imgTopBanner.Location = new Point(0, -3);
            imgTopBanner.Name = "imgTopBanner";
            imgTopBanner.Size = new Size(1024, 107);
            imgTopBanner.SizeMode = PictureBoxSizeMode.StretchImage;
            imgTopBanner.TabIndex = 1;
            imgTopBanner.TabStop = false;
            // 
            // panelMenu
            // 
            panelMenu.BackColor = Color.White;
            panelMenu.Controls.Add(btnAbrirCarpeta);
            panelMenu.Controls.Add(btnProcesarResultados);
            panelMenu.Controls.Add(btnEjecutarProceso);
            panelMenu.Controls.Add(btnCerrar);
            panelMenu.Dock = DockStyle.Left;
            panelMenu.Location = new Point(0, 104);
            panelMenu.Margin = new Padding(0, 8, 0, 0);
            panelMenu.Name = "panelMenu";
            panelMenu.Size = new Size(180, 664);
            panelMenu.TabIndex = 1;
            // 
            // btnAbrirCarpeta
            // 
            btnAbrirCarpeta.BackColor = Color.Transparent;
            btnAbrirCarpeta.Dock = DockStyle.Top;
            btnAbrirCarpeta.FlatAppearance.BorderSize = 0;
            btnAbrirCarpeta.FlatStyle = FlatStyle.Flat;
            btnAbrirCarpeta.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnAbrirCarpeta.ForeColor = Color.FromArgb(2, 30, 115);
            btnAbrirCarpeta.Location = new Point(0, 100);
            btnAbrirCarpeta.Name = "btnAbrirCarpeta";
            btnAbrirCarpeta.Padding = new Padding(10, 0, 0, 0);
            btnAbrirCarpeta.Size = new Size(180, 50);
            btnAbrirCarpeta.TabIndex = 0;
            btnAbrirCarpeta.Text = "Abrir Resultados";
            btnAbrirCarpeta.TextAlign = ContentAlignment.MiddleLeft;
            btnAbrirCarpeta.UseVisualStyleBackColor = false;
            btnAbrirCarpeta.Click += BtnAbrirCarpeta_Click;
            // 
            // btnProcesarResultados
            // 
            btnProcesarResultados.BackColor = Color.Transparent;
            btnProcesarResultados.Dock = DockStyle.Top;
            btnProcesarResultados.FlatAppearance.BorderSize = 0;
            btnProcesarResultados.FlatStyle = FlatStyle.Flat;
            btnProcesarResultados.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnProcesarResultados.ForeColor = Color.FromArgb(2, 30, 115);
            btnProcesarResultados.Location = new Point(0, 50);
            btnProcesarResultados.Name = "btnProcesarResultados";
            btnProcesarResultados.Padding = new Padding(10, 0, 0, 0);
            btnProcesarResultados.Size = new Size(180, 50);
            btnProcesarResultados.TabIndex = 1;
            btnProcesarResultados.Text = "Abrir Agente";
            btnProcesarResultados.TextAlign = ContentAlignment.MiddleLeft;
            btnProcesarResultados.UseVisualStyleBackColor = false;
            btnProcesarResultados.Click += BtnProcesarResultados_Click;
            // 
            // btnEjecutarProceso
            // 
            btnEjecutarProceso.BackColor = Color.Transparent;
            btnEjecutarProceso.Dock = DockStyle.Top;
            btnEjecutarProceso.FlatAppearance.BorderSize = 0;
            btnEjecutarProceso.FlatStyle = FlatStyle.Flat;
            btnEjecutarProceso.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnEjecutarProceso.ForeColor = Color.FromArgb(2, 30, 115);
            btnEjecutarProceso.Location = new Point(0, 0);
            btnEjecutarProceso.Name = "btnEjecutarProceso";
            btnEjecutarProceso.Padding = new Padding(10, 0, 0, 0);
            btnEjecutarProceso.Size = new Size(180, 50);
            btnEjecutarProceso.TabIndex = 2;
            btnEjecutarProceso.Text = "Iniciar Análisis";
            btnEjecutarProceso.TextAlign = ContentAlignment.MiddleLeft;
            btnEjecutarProceso.UseVisualStyleBackColor = false;
            btnEjecutarProceso.Click += BtnEjecutarProceso_Click;
            // 
            // btnCerrar
            // 
            btnCerrar.BackColor = Color.Transparent;
            btnCerrar.Dock = DockStyle.Bottom;
            btnCerrar.FlatAppearance.BorderSize = 0;
            btnCerrar.FlatStyle = FlatStyle.Flat;
            btnCerrar.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnCerrar.ForeColor = Color.FromArgb(2, 30, 115);
            btnCerrar.Location = new Point(0, 614);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Padding = new Padding(10, 0, 0, 0);
            btnCerrar.Size = new Size(180, 50);
            btnCerrar.TabIndex = 3;
            btnCerrar.Text = "Cerrar";
            btnCerrar.TextAlign = ContentAlignment.MiddleLeft;
            btnCerrar.UseVisualStyleBackColor = false;
            btnCerrar.Click += BtnCerrar_Click;
            // 
            // panelContenido
            // 
            panelContenido.BackColor = Color.Transparent;
            panelContenido.Dock = DockStyle.Fill;
            panelContenido.Location = new Point(180, 104);
            panelContenido.Margin = new Padding(0, 8, 0, 0);
            panelContenido.Name = "panelContenido";
            panelContenido.Size = new Size(844, 664);
            panelContenido.TabIndex = 0;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            ClientSize = new Size(1024, 768);
            Controls.Add(panelContenido);
            Controls.Add(panelMenu);
            Controls.Add(panelSuperior);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "RalveRen";
            panelSuperior.ResumeLayout(false);
            ((ISupportInitialize)imgTopBanner).EndInit();
            panelMenu.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
