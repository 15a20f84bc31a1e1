using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConexionBD.Tests
{
    /// <summary>
    /// What the tests share: the stand-ins that probar.sh starts, the folders it points TMPDIR, XDG_CONFIG_HOME and
    /// EXPLORER_LOG at, and a Windows Forms thread like the program's own.
    /// </summary>
    internal static class Entorno
    {
        public const string Servidor = "127.0.0.1";

        public static readonly string CarpetaJson = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AHORA", "RalveRen");
        public static readonly string RegistroExplorer = Environment.GetEnvironmentVariable("EXPLORER_LOG");

        public static SqlConnection Conectar(string baseDatos, string usuario, string clave)
        {
            var conexion = new SqlConnection(new SqlConnectionStringBuilder { DataSource = Servidor, InitialCatalog = baseDatos, UserID = usuario, Password = clave }.ConnectionString);
            conexion.Open();
            return conexion;
        }

        public static T Campo<T>(object objeto, string nombre) =>
            (T)objeto.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(objeto);

        public static object Llamar(object objeto, string metodo, params object[] argumentos) =>
            objeto.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(objeto, argumentos);

        /// <summary>Answers every message box with respuesta and keeps its text in avisos; other windows are left alone.</summary>
        public static Action<Form> Anotar(System.Collections.Generic.List<string> avisos, DialogResult respuesta) => ventana =>
        {
            var texto = ventana.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(ventana) as string;
            if (texto == null) return;
            ventana.BeginInvoke((Action)(() => ventana.DialogResult = respuesta));
            avisos.Add(texto);
        };

        public static async Task Esperar(Func<bool> condicion, int segundos = 30)
        {
            for (var limite = DateTime.Now.AddSeconds(segundos); !condicion(); await Task.Delay(100))
                Assert.True(DateTime.Now < limite, "La condición no se cumplió a tiempo");
        }

        private static Action<Form> alAbrirse;

        /// <summary>
        /// One STA thread with a message loop for every test: Mono posts every Windows Forms continuation to the
        /// thread that first made a synchronization context, so that thread must live as long as the tests.
        /// </summary>
        private static readonly Control hiloUi = CrearHiloUi();

        private static Control CrearHiloUi()
        {
            Control control = null;
            var listo = new ManualResetEventSlim();
            var hilo = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                control = new Control();
                control.CreateControl();
                var vistas = new System.Collections.Generic.HashSet<Form>();
                var reloj = new System.Windows.Forms.Timer { Interval = 100 };
                reloj.Tick += (s, e) =>
                {
                    foreach (Form ventana in Application.OpenForms.Cast<Form>().ToList())
                        if (ventana.Visible && vistas.Add(ventana)) alAbrirse?.Invoke(ventana);
                };
                reloj.Start();
                listo.Set();
                Application.Run();
            }) { IsBackground = true };
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            listo.Wait();
            return control;
        }

        /// <summary>
        /// Runs the test on the Windows Forms thread; each window that opens meanwhile (message boxes and dialogs
        /// included, which block until closed) is handed once to alAbrirseEnEsta.
        /// </summary>
        public static void Ejecutar(Func<Task> prueba, Action<Form> alAbrirseEnEsta = null)
        {
            alAbrirse = alAbrirseEnEsta;
            Task tarea = null;
            hiloUi.Invoke((Action)(() => tarea = Envolver(prueba)));
            Assert.True(tarea.Wait(TimeSpan.FromMinutes(2)), "La prueba no terminó");
        }

        private static async Task Envolver(Func<Task> prueba) => await prueba();
    }
}
