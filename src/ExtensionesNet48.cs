using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ConexionBD
{
    /// <summary>Modos de escalado que Program pide; en .NET Framework el modo lo fija el manifiesto.</summary>
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware
    }

    /// <summary>
    /// Miembros que .NET Framework 4.8 no tiene y que el código usa como en las versiones nuevas de .NET.
    /// </summary>
    internal static class ExtensionesNet48
    {
        extension(Application)
        {
            /// <summary>En .NET Framework el modo DPI no se cambia en tiempo de ejecución: devuelve false.</summary>
            public static bool SetHighDpiMode(HighDpiMode modo) => false;
        }

        extension(Environment)
        {
            /// <summary>Milisegundos desde el arranque del equipo, sin el desbordamiento de TickCount.</summary>
            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        }

        extension(TextBox caja)
        {
            /// <summary>Texto gris que se ve mientras la caja está vacía.</summary>
            public string PlaceholderText
            {
                get => caja.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
                set
                {
                    var etiqueta = new Label { Text = value, ForeColor = Color.Gray, AutoSize = true, Location = new Point(2, 2), Visible = caja.TextLength == 0 };
                    etiqueta.Click += (s, e) => caja.Focus();
                    caja.TextChanged += (s, e) => etiqueta.Visible = caja.TextLength == 0;
                    caja.Controls.Add(etiqueta);
                }
            }
        }
    }
}
