using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ConexionBD
{
    /// <summary>
    /// Avisos en el botón de la barra de tareas mediante FlashWindowEx de user32.
    /// </summary>
    internal static class TaskbarNotifier
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        private const uint FLASHW_STOP = 0;
        private const uint FLASHW_ALL = 3;
        private const uint FLASHW_TIMERNOFG = 12;

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>Parpadea hasta que la ventana pasa a primer plano.</summary>
        public static void Attention(Form form) => Flash(form, FLASHW_ALL | FLASHW_TIMERNOFG, uint.MaxValue);

        /// <summary>Detiene el parpadeo.</summary>
        public static void StopAttention(Form form) => Flash(form, FLASHW_STOP, 0);

        /// <summary>Un único parpadeo de confirmación.</summary>
        public static void Ok(Form form) => Flash(form, FLASHW_ALL, 1);

        /// <summary>Deja el botón sin ningún aviso.</summary>
        public static void Clear(Form form) => Flash(form, FLASHW_STOP, 0);

        private static void Flash(Form form, uint flags, uint veces)
        {
            var info = new FLASHWINFO
            {
                hwnd = form.Handle,
                dwFlags = flags,
                uCount = veces,
                dwTimeout = 0
            };
            info.cbSize = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }
    }
}
