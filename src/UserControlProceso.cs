using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Management;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ConexionBD
{
    /// <summary>
    /// Control de usuario que realiza el proceso de análisis de salud del sistema.
    /// Maneja la ejecución de scripts SQL, procesamiento de resultados y generación de informes.
    /// </summary>
    public partial class UserControlProceso : UserControl
    {
        #region Propiedades y Variables

        /// <summary>Token fijo para autenticación en solicitudes HTTP</summary>
        private const string TOKEN_AUTENTICACION = "TOKEN_PLACEHOLDER";

        /// <summary>Conexión a la base de datos SQL Server</summary>
        private SqlConnection conexion;

        /// <summary>Botón para iniciar el análisis</summary>
        private Button btnEmpezar;

        /// <summary>Botón que abre la ayuda en el navegador del sistema</summary>
        private Button btnOpciones;

        /// <summary>Botón para guardar el informe HTML</summary>
        private Button btnGuardar;

        /// <summary>Control para mostrar mensajes de texto</summary>
        private TextBox txtContenido;

        /// <summary>PictureBox que muestra el gif de carga</summary>
        private PictureBox picCargando;

        /// <summary>Panel inferior que contiene los botones</summary>
        private TableLayoutPanel panelInferior;

        /// <summary>Visor web para mostrar los resultados del análisis como tablas HTML</summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 visorHtml;

        /// <summary>Color del texto del botón</summary>
        private Color foreColorBoton;

        /// <summary>Color de fondo del botón</summary>
        private Color backColorBoton;

        /// <summary>Evento que comunica un JSON generado</summary>
        public event Action<string> JsonGenerado;
        /// <summary>Evento que se lanza cuando el proceso finaliza correctamente</summary>
        public event Action ProcesoFinalizadoCorrectamente;
        /// <summary>Evento que se lanza al final del análisis para solicitar la atención del usuario</summary>
        public event Action NotificarAtencionFinal;

        /// <summary>
        /// Token para cancelar operaciones asíncronas cuando se cierra el proceso.
        /// </summary>
        public CancellationTokenSource TokenFuente { get; private set; }

        /// <summary>
        /// Comando SQL activo en ejecución (para poder cancelarlo si es necesario).
        /// </summary>
        public SqlCommand ComandoActual { get; private set; }

        /// <summary>
        /// Diccionario de parámetros cargados desde JSON con los valores del usuario.
        /// </summary>
        private Dictionary<string, object> parametrosUsuario = new Dictionary<string, object>();

        #endregion

        #region Constructor e Inicialización

        /// <summary>
        /// Constructor que inicializa el proceso con una conexión a base de datos.
        /// </summary>
        /// <param name="conexionActiva">Conexión SQL Server ya abierta</param>
        public UserControlProceso(SqlConnection conexionActiva)
        {
            conexion = conexionActiva;
            InicializarControles();
        }

        /// <summary>
        /// Configura todos los controles de la interfaz de usuario (botones, etiquetas, etc.)
        /// y establece sus propiedades visuales y eventos.
        /// </summary>
        private void InicializarControles()
        {
            try
            {
                // TextBox
                txtContenido = new TextBox
                {
                    BorderStyle = BorderStyle.None,
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.None,
                    BackColor = Color.White,
                    AutoScrollOffset = new Point(0, 0)
                };
                txtContenido.TextChanged += (s, e) =>
                {
                    using (var g = txtContenido.CreateGraphics())
                    {
                        var medida = g.MeasureString(txtContenido.Text, txtContenido.Font, txtContenido.Width);
                        bool tieneOverflow = medida.Height > txtContenido.ClientSize.Height;
                        txtContenido.ScrollBars = tieneOverflow
                            ? ScrollBars.Vertical
                            : ScrollBars.None;
                    }
                };

                // Botón Empezar
                btnEmpezar = new Button
                {
                    Text = "Analizar",
                    Width = 120,
                    Font = new Font("Inter", 12, FontStyle.Bold),
                    Height = 30
                };
                btnEmpezar.Click += async (s, e) => await EjecutarScriptAsync();

                // Botón Opciones (ayuda)
                btnOpciones = new Button
                {
                    Width = 35,
                    Height = 35,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.Transparent,
                    ImageAlign = ContentAlignment.MiddleCenter,
                    Image = Image.FromFile(Path.Combine(Application.StartupPath, "Resources", "info.png")),
                    Margin = new Padding(5)
                };
                btnOpciones.FlatAppearance.BorderSize = 0;
                btnOpciones.Margin = new Padding(5, 7, 5, 7);
                btnOpciones.Padding = Padding.Empty;
                btnOpciones.FlatStyle = FlatStyle.Flat;
                btnOpciones.FlatAppearance.BorderSize = 0;
                btnOpciones.BackColor = Color.Transparent;
                btnOpciones.ImageAlign = ContentAlignment.MiddleCenter;
                new ToolTip().SetToolTip(btnOpciones, "Mostrar documento de ayuda");
                btnOpciones.Click += BtnOpciones_Click;

                panelInferior = new TableLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 50,
                    ColumnCount = 3,
                    RowCount = 1,
                    BackColor = Color.White
                };
                panelInferior.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                panelInferior.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                panelInferior.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

                var panelDerecha = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    AutoSize = true,
                    Anchor = AnchorStyles.Right,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                panelDerecha.Anchor = AnchorStyles.Right;
                panelDerecha.Dock = DockStyle.Fill;

                panelDerecha.FlowDirection = FlowDirection.RightToLeft;
                panelDerecha.WrapContents = false;
                panelDerecha.AutoSize = true;
                panelDerecha.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                panelDerecha.Padding = new Padding(0);
                panelDerecha.Margin = new Padding(0);
                panelDerecha.Controls.Add(btnOpciones);
                panelDerecha.Controls.Add(btnEmpezar);

                // Nuevo botón Guardar
                btnGuardar = new Button
                {
                    Text = "Guardar",
                    Width = btnEmpezar.Width,
                    Height = btnEmpezar.Height,
                    FlatStyle = btnEmpezar.FlatStyle,
                    Font = btnEmpezar.Font,
                    Margin = btnEmpezar.Margin
                };
                btnGuardar.FlatAppearance.BorderSize = btnEmpezar.FlatAppearance.BorderSize;
                btnGuardar.Visible = false;
                btnGuardar.Click += BtnGuardar_Click;

                btnGuardar.Anchor = AnchorStyles.Left;
                btnEmpezar.Anchor = AnchorStyles.None;
                btnOpciones.Anchor = AnchorStyles.Right;

                btnGuardar.Margin = new Padding(0, 5, 0, 5);
                btnEmpezar.Margin = new Padding(10, 5, 10, 5);
                btnOpciones.Margin = new Padding(10, 5, 10, 5);

                panelInferior.Controls.Add(btnGuardar, 0, 0);
                panelInferior.Controls.Add(new Label(), 1, 0);
                panelInferior.Controls.Add(panelDerecha, 2, 0);

                // PictureBox para el gif de carga
                picCargando = new PictureBox
                {
                    Size = new Size(256, 128),
                    SizeMode = PictureBoxSizeMode.StretchImage,
                    Visible = false,
                    BackColor = Color.Transparent,
                    Anchor = AnchorStyles.None
                };

                // Añadir controles al formulario
                Controls.Add(txtContenido);
                Controls.Add(panelInferior);
                Controls.Add(picCargando);

                // Cargar el gif desde recursos
                picCargando.BackColor = Color.Transparent;
                picCargando.Image = Image.FromFile(Path.Combine(Application.StartupPath, "Resources", "loading.gif"));

                // Centrar el gif manualmente
                this.Resize += (s, e) => CentrarGif();
                this.Resize += AjustarTamanoVisor;
                panelInferior.Height = 50;
                btnEmpezar.Margin = new Padding(5, 10, 5, 10);
                this.Margin = new Padding(5, 5, 5, 7);
                panelInferior.Padding = new Padding(10, 0, 10, 0);

                btnEmpezar.BackColor = Color.FromArgb(4, 51, 191);
                btnEmpezar.ForeColor = Color.White;
                btnEmpezar.FlatAppearance.BorderSize = 0;
                btnEmpezar.FlatStyle = FlatStyle.Flat;

                btnGuardar.BackColor = btnEmpezar.BackColor;
                btnGuardar.ForeColor = btnEmpezar.ForeColor;
                btnGuardar.FlatAppearance.BorderSize = btnEmpezar.FlatAppearance.BorderSize;
                btnGuardar.FlatStyle = FlatStyle.Flat;

                btnOpciones.FlatAppearance.MouseOverBackColor = Color.White;
                btnOpciones.FlatAppearance.MouseDownBackColor = Color.White;

                // Centrar el gif inmediatamente
                CentrarGif();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error en InicializarControles", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Detiene el efecto de parpadeo de la ventana si está activo (lo detiene en cuanto se pone foco en ella, o cuando se recibe foco si ya lo tiene).
        /// </summary>
        public void DetenerFlashPantalla()
        {
            try
            {
                var form = this.FindForm();
                if (form == null) return;
                if (form.ContainsFocus)
                {
                    TaskbarNotifier.StopAttention(form);
                }
                else
                {
                    // Si no tiene el foco, detenemos el flash cuando la ventana lo recupere
                    EventHandler handler = null;
                    handler = (s, e) =>
                    {
                        TaskbarNotifier.StopAttention(form);
                        form.Activated -= handler;
                    };
                    form.Activated += handler;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error en DetenerFlashPantalla", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Metodos de eventos

        /// <summary>
        /// Evento que se dispara al hacer clic en el botón de opciones (ayuda).
        /// Abre el documento de ayuda en el navegador predeterminado del sistema.
        /// </summary>
        private void BtnOpciones_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://soporte.example/es/support/solutions/articles/introduccion-system-health",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error en BtnOpciones_Click", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Centra el GIF de carga en el control (horizontal y vertical).
        /// </summary>
        private void CentrarGif()
        {
            try
            {
                picCargando.Left = (this.Width - picCargando.Width) / 2;
                picCargando.Top = (this.Height - picCargando.Height) / 2;
                picCargando.BringToFront();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error en CentrarGif", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Ajusta el tamaño del visor HTML al área situada sobre el panel inferior.
        /// </summary>
        private void AjustarTamanoVisor(object sender, EventArgs e)
        {
            if (visorHtml != null)
            {
                visorHtml.Size = new Size(this.ClientSize.Width, this.ClientSize.Height - panelInferior.Height);
            }
        }

        #endregion

        #region Ejecución del análisis

        /// <summary>
        /// Muestra un paso intermedio del proceso en el área de texto.
        /// </summary>
        private void MostrarPaso(string mensaje)
        {
            txtContenido.AppendText($"{DateTime.Now.ToString("HH:mm:ss")} - {mensaje}{Environment.NewLine}");
        }

        /// <summary>
        /// Muestra u oculta el GIF de spinner (carga).
        /// </summary>
        private void MostrarCarga(bool mostrar)
        {
            try
            {
                picCargando.Visible = mostrar;
                picCargando.BringToFront(); // siempre delante
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error en MostrarCarga", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Ejecuta el script de análisis sobre la conexión abierta, guarda el JSON con los datos del equipo,
        /// lo envía al portal junto con las licencias y muestra el informe devuelto.
        /// </summary>
        private async Task EjecutarScriptAsync()
        {
            TokenFuente = new CancellationTokenSource();
            foreColorBoton = btnEmpezar.ForeColor;
            backColorBoton = btnEmpezar.BackColor;
            btnEmpezar.Enabled = false;
            btnEmpezar.ForeColor = Color.DimGray;
            btnEmpezar.BackColor = Color.LightGray;
            btnGuardar.Visible = false;
            if (visorHtml != null)
            {
                Controls.Remove(visorHtml);
                visorHtml.Dispose();
                visorHtml = null;
            }
            txtContenido.Clear();
            MostrarCarga(true);

            try
            {
                MostrarPaso("Ejecutando el script de análisis...");
                string script = await File.ReadAllTextAsync(Path.Combine(Application.StartupPath, "ScriptAnalisis.sql"));
                var filas = new JArray();
                ComandoActual = new SqlCommand(script, conexion);
                using (var reader = await ComandoActual.ExecuteReaderAsync(TokenFuente.Token))
                {
                    do
                    {
                        while (await reader.ReadAsync(TokenFuente.Token))
                        {
                            filas.Add(new JObject
                            {
                                ["Categoria"] = Convert.ToString(reader["Categoria"]),
                                ["SubCategoria"] = Convert.ToString(reader["SubCategoria"]),
                                ["Tipo"] = Convert.ToString(reader["Tipo"]),
                                ["Detalles"] = Convert.ToString(reader["Detalles"]),
                                ["Valor"] = Convert.ToString(reader["Valor"])
                            });
                        }
                    } while (await reader.NextResultAsync(TokenFuente.Token));
                }
                MostrarPaso($"Comprobaciones obtenidas: {filas.Count}");

                string carpeta = ((MainForm)FindForm()).BaseFolder;
                Directory.CreateDirectory(carpeta);
                string rutaJson = Path.Combine(carpeta, $"ASH_{DateTime.Now:yyyyMMdd_HHmmss}.json");
                await GuardarJsonConDatosEquipo(filas.ToString(), rutaJson);
                JsonGenerado?.Invoke(rutaJson);
                MostrarPaso("JSON generado: " + rutaJson);

                MostrarPaso("Obteniendo licencias...");
                string jsonLicencias = await GenerarJsonLicenciasConReporteAsync(rutaJson);
                if (string.IsNullOrEmpty(jsonLicencias)) return;

                MostrarPaso("Enviando el análisis al portal...");
                string informe = await EnviarJsonAServidorRemotoAsync(jsonLicencias);
                if (!string.IsNullOrEmpty(informe))
                {
                    visorHtml = new Microsoft.Web.WebView2.WinForms.WebView2();
                    Controls.Add(visorHtml);
                    AjustarTamanoVisor(this, EventArgs.Empty);
                    await visorHtml.EnsureCoreWebView2Async();
                    visorHtml.CoreWebView2.NavigateToString(informe);
                    visorHtml.BringToFront();
                    btnGuardar.Visible = true;
                }

                MostrarPaso("Análisis finalizado.");
                ProcesoFinalizadoCorrectamente?.Invoke();
                NotificarAtencionFinal?.Invoke();
                DetenerFlashPantalla();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error en EjecutarScriptAsync", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                ComandoActual = null;
                MostrarCarga(false);
                btnEmpezar.ForeColor = foreColorBoton;
                btnEmpezar.BackColor = backColorBoton;
                btnEmpezar.Enabled = true;
            }
        }

        /// <summary>
        /// Guarda el JSON generado añadiendo datos del equipo
        /// </summary>
        private async Task GuardarJsonConDatosEquipo(string resultadoJson, string rutaFinal)
        {
            try
            {
                var array = JArray.Parse(resultadoJson);

                // Datos del equipo en el formato requerido
                var datosEquipo = new[]
                {
                ("Sistema Operativo", Environment.OSVersion.ToString()),
                ("Arquitectura", Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits"),
                ("Nombre del Equipo", Environment.MachineName),
                ("Usuario", Environment.UserName),
                ("Dominio", Environment.UserDomainName),
                ("Tiempo encendido (h)", Math.Round(TimeSpan.FromMilliseconds(Environment.TickCount64).TotalHours, 2).ToString())
                };

                foreach (var dato in datosEquipo)
                {
                    array.Add(new JObject
                    {
                        ["Categoria"] = "Comprobaciones del Equipo Local",
                        ["SubCategoria"] = "Equipo",
                        ["Tipo"] = "Características",
                        ["Detalles"] = dato.Item1,
                        ["Valor"] = dato.Item2
                    });
                }

                // Datos del procesador con WMI
                try
                {
                    using (var searcher = new ManagementObjectSearcher("select Name from Win32_Processor"))
                    {
                        foreach (var proc in searcher.Get().Cast<ManagementBaseObject>())
                        {
                            array.Add(new JObject
                            {
                                ["Categoria"] = "Comprobaciones del Equipo Local",
                                ["SubCategoria"] = "Equipo",
                                ["Tipo"] = "Características",
                                ["Detalles"] = "Procesador",
                                ["Valor"] = proc["Name"]?.ToString() ?? "Desconocido"
                            });
                            break;
                        }
                    }
                }
                catch { }

                // Guardar el JSON completo
                string jsonFinal = array.ToString(Formatting.Indented);
                await File.WriteAllTextAsync(rutaFinal, jsonFinal);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error en GuardarJsonConDatosEquipo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Genera un JSON de licencias y reportes (el JSON final que procesará el portal)
        /// </summary>
        private async Task<string> GenerarJsonLicenciasConReporteAsync(string jsonPath)
        {
            try
            {
                var resultadoFinal = new JObject();

                // Leer JSON desde archivo y convertirlo a JArray
                string jsonContent = await File.ReadAllTextAsync(jsonPath);
                var arrayOriginal = JArray.Parse(jsonContent);

                // Verificar si existe Ahora_Licencias
                string queryExisteTabla = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'Ahora_Licencias'";
                using (var cmdExiste = new SqlCommand(queryExisteTabla, conexion))
                {
                    if (Convert.ToInt32(await cmdExiste.ExecuteScalarAsync()) <= 0)
                    {
                        MessageBox.Show("La BBDD seleccionada no es una BBDD de CONTOSO ERP por lo que se ha cancelado el envío automático.\n\nSe ha generado un JSON con las especificaciones del servidor, puede analizarlo manualmente a través del agente.",
                                      "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return "";
                    }
                }

                // Obtener campo de licencia según versión
                string campoLicencia = "LicenseId";
                try
                {
                    string queryVersion = "SELECT Valor FROM Ceesi_configuracion WHERE Parametro = 'VERSION'";
                    using (var cmdVersion = new SqlCommand(queryVersion, conexion))
                    {
                        string version = (await cmdVersion.ExecuteScalarAsync())?.ToString() ?? "";
                        if (!version.StartsWith("5"))
                        {
                            campoLicencia = "Licencia";
                        }
                    }
                }
                catch { }

                // Obtener licencias
                var licencias = new JArray();
                string queryLicencias = $"SELECT DISTINCT {campoLicencia} FROM Ahora_Licencias";
                using (var cmdLicencias = new SqlCommand(queryLicencias, conexion))
                using (var reader = await cmdLicencias.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            licencias.Add(reader.GetString(0));
                        }
                    }
                }

                // Construir resultado
                if (licencias.Count > 0)
                {
                    resultadoFinal["Licenses"] = licencias;
                }
                resultadoFinal["Reports"] = arrayOriginal;

                return resultadoFinal.ToString(Formatting.Indented);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error en GenerarJsonLicenciasConReporteAsync", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return "";
            }
        }

        /// <summary>
        /// Envía el JSON al webhook del portal y devuelve la respuesta.
        /// </summary>
        private async Task<string> EnviarJsonAServidorRemotoAsync(string jsonContenido)
        {
            try
            {
                using (HttpClient cliente = new HttpClient())
                {
                    cliente.Timeout = TimeSpan.FromMinutes(10);

                    if (!string.IsNullOrEmpty(TOKEN_AUTENTICACION))
                    {
                        cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TOKEN_AUTENTICACION);
                    }

                    var contenido = new StringContent(jsonContenido, Encoding.UTF8, "application/json");
                    IConfigurationRoot configuracion = new ConfigurationBuilder()
                        .SetBasePath(Application.StartupPath)
                        .AddJsonFile("appsettings.json", optional: true)
                        .Build();
                    string urlWebhook = configuracion["ConexionBD:UrlWebhook"] ?? "https://portal.example/webhook/guest/get_sys_health";
                    var respuesta = await cliente.PostAsync(urlWebhook, contenido);

                    respuesta.EnsureSuccessStatusCode();
                    return await respuesta.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error en EnviarJsonAServidorRemotoAsync", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return "";
            }
        }

        /// <summary>
        /// Maneja el clic en el botón "Guardar".
        /// Muestra un diálogo para que el usuario elija la carpeta y el nombre del archivo HTML,
        /// obtiene el HTML del visor y lo guarda en disco.
        /// </summary>
        private void BtnGuardar_Click(object sender, EventArgs e)
        {
            try
            {
                // Obtener nombre de la BBDD y reemplazar espacios
                string nombreBD = conexion.Database.Replace(" ", "_");

                // Crear nombre del archivo: NombreBBDD_yyyyMMdd_HHmm_ASH.html
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
                string nombreArchivo = $"{nombreBD}_{timestamp}_ASH.html";

                // Configurar el diálogo para guardar archivo (usar "using" para liberar recursos)
                using (SaveFileDialog dialogo = new SaveFileDialog())
                {
                    dialogo.Filter = "Archivo HTML (*.html)|*.html|Todos los archivos (*.*)|*.*";
                    dialogo.FileName = nombreArchivo; // Nombre sugerido

                    // Mostrar diálogo
                    if (dialogo.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // Obtener el HTML del WebView2
                        // Ejecutamos JavaScript para obtener el HTML renderizado
                        visorHtml.CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML")
                            .ContinueWith(async t =>
                            {
                                try
                                {
                                    // Decodificar el HTML (está entre comillas y escapado)
                                    string htmlGenerado = JsonConvert.DeserializeObject<string>(t.Result) ?? "";

                                    // Guardar archivo
                                    await File.WriteAllTextAsync(dialogo.FileName, htmlGenerado);
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(ex.GetBaseException().Message, "Error en BtnGuardar_Click", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            },
                            TaskScheduler.FromCurrentSynchronizationContext());
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error en BtnGuardar_Click", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion
    }
}
