/*
 * Sends mail through the user's Simple MAPI client. Logon opens a session and remembers it with
 * the parent window, AddRecip collects recipients in a list, Send copies them into an unmanaged
 * array for MAPISendMail and frees it afterwards, and Logoff ends the session. Logon must come
 * before Send, since Send uses the stored session handle. Each native call's return code is kept
 * in error, which Error turns into text. Recipients are never removed, so they accumulate across
 * Send calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace eVisor.Tools.MAPI32
{
    /// <summary>
    /// Envío de correo con Simple MAPI (MAPI32): el cliente de correo del usuario envía el mensaje
    /// </summary>
    public class Mapi
    {
        private const int MAPI_LOGON_UI = 0x1;
        private const int MAPI_DIALOG = 0x8;
        private const int MAPI_TO = 1;
        private const int MAPI_CC = 2;

        /// <summary>
        /// A class, not a struct, so the marshaller passes it to MAPISendMail by reference; its
        /// field order must match the native message layout, and its strings go out as ANSI.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            public int reservado;
            public string asunto;
            public string texto;
            public string tipoMensaje;
            public string fechaRecepcion;
            public string idConversacion;
            public int flags;
            public IntPtr remitente;
            public int numeroDestinatarios;
            public IntPtr destinatarios;
            public int numeroFicheros;
            public IntPtr ficheros;
        }

        /// <summary>
        /// Copied element by element into the unmanaged recipient array in Send, so its field order
        /// and sizes must match the native recipient descriptor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MapiRecipDesc
        {
            public int reservado;
            public int clase;
            public string nombre;
            public string direccion;
            public int tamañoEntryID;
            public IntPtr entryID;
        }

        [DllImport("MAPI32", CharSet = CharSet.Ansi)]
        private static extern int MAPILogon(IntPtr ventana, string perfil, string clave, int flags, int reservado, out IntPtr sesion);

        [DllImport("MAPI32", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr sesion, IntPtr ventana, MapiMessage mensaje, int flags, int reservado);

        [DllImport("MAPI32")]
        private static extern int MAPILogoff(IntPtr sesion, IntPtr ventana, int flags, int reservado);

        private static readonly string[] errores = {
            "Operación correcta", "Operación cancelada por el usuario", "Error en el sistema de correo",
            "No se ha podido iniciar la sesión de correo", "Disco lleno", "Memoria insuficiente", "Acceso denegado", "Error desconocido",
            "Demasiadas sesiones abiertas", "Demasiados ficheros adjuntos", "Demasiados destinatarios",
            "No se encuentra el fichero adjunto", "No se puede abrir el fichero adjunto", "No se puede escribir el fichero adjunto",
            "Destinatario desconocido", "Tipo de destinatario incorrecto", "No hay mensajes", "Mensaje no válido",
            "Texto demasiado largo", "Sesión no válida", "Tipo no soportado", "Destinatario ambiguo", "Mensaje en uso",
            "Error de red", "Campos de edición no válidos", "Destinatarios no válidos", "Operación no soportada" };

        private IntPtr sesion = IntPtr.Zero;
        private IntPtr ventana = IntPtr.Zero;
        private int error = 0;
        private List<MapiRecipDesc> destinatarios = new List<MapiRecipDesc>();

        /// <summary>
        /// Inicia la sesión de correo
        /// </summary>
        /// <param name="ventana">Ventana padre de los diálogos del cliente de correo</param>
        public bool Logon(IntPtr ventana)
        {
            this.ventana = ventana;
            // A null profile and password, together with MAPI_LOGON_UI, let the mail client ask
            // the user for them if it needs to.
            error = MAPILogon(ventana, null, null, MAPI_LOGON_UI, 0, out sesion);
            return error == 0;
        }

        /// <summary>
        /// Añade un destinatario al mensaje
        /// </summary>
        public void AddRecip(string nombre, string direccion, bool cc)
        {
            MapiRecipDesc destinatario = new MapiRecipDesc();
            destinatario.clase = cc ? MAPI_CC : MAPI_TO;
            destinatario.nombre = nombre;
            destinatario.direccion = direccion;
            destinatarios.Add(destinatario);
        }

        /// <summary>
        /// Envía el mensaje a los destinatarios añadidos
        /// </summary>
        /// <param name="dialogo">Muestra el mensaje en el cliente de correo antes de enviarlo</param>
        public bool Send(string asunto, string texto, bool dialogo)
        {
            MapiMessage mensaje = new MapiMessage();
            mensaje.asunto = asunto;
            mensaje.texto = texto;
            mensaje.numeroDestinatarios = destinatarios.Count;
            int tamaño = Marshal.SizeOf(typeof(MapiRecipDesc));
            // At least one element is allocated so the block is never zero bytes; with no
            // recipients the count sent is still 0. If SizeOf gave 40, three recipients would take
            // 120 bytes at offsets 0, 40 and 80.
            mensaje.destinatarios = Marshal.AllocHGlobal(tamaño * Math.Max(destinatarios.Count, 1));
            for (int i = 0; i < destinatarios.Count; i++)
            {
                // false because the block is fresh; the call allocates ANSI copies of the strings,
                // which the loop after sending frees.
                Marshal.StructureToPtr(destinatarios[i], mensaje.destinatarios + i * tamaño, false);
            }
            error = MAPISendMail(sesion, ventana, mensaje, dialogo ? MAPI_DIALOG : 0, 0);
            for (int i = 0; i < destinatarios.Count; i++)
            {
                // Frees the string copies made by StructureToPtr; it must run before FreeHGlobal,
                // which releases only the array itself.
                Marshal.DestroyStructure(mensaje.destinatarios + i * tamaño, typeof(MapiRecipDesc));
            }
            Marshal.FreeHGlobal(mensaje.destinatarios);
            return error == 0;
        }

        /// <summary>
        /// Descripción del último código devuelto por MAPI
        /// </summary>
        public string Error()
        {
            // Codes index the table directly: 2 gives "Error MAPI 2: Error en el sistema de
            // correo". A negative code or one past the end of the table falls back to entry 7,
            // Error desconocido.
            string descripcion = (error >= 0 && error < errores.Length) ? errores[error] : errores[7];
            return "Error MAPI " + error + ": " + descripcion;
        }

        /// <summary>
        /// Cierra la sesión de correo
        /// </summary>
        public void Logoff()
        {
            if (sesion != IntPtr.Zero)
            {
                MAPILogoff(sesion, ventana, 0, 0);
                // Cleared so that a second Logoff makes no native call.
                sesion = IntPtr.Zero;
            }
        }
    }
}
