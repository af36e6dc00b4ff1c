using System.Runtime.InteropServices;

namespace TorvoTec.RedLocal {
	/*
	 * Lo que se sabe del Wi-Fi en Windows.
	 *
	 * Se llama a wlanapi.dll por DllImport, sin ningún paquete de .NET. Si el equipo
	 * no tiene wlanapi.dll (algunos Windows Server), el import nunca se resuelve y se
	 * responde null: no se puede afirmar nada.
	 */
	public static class RedInalambrica {
		/// <summary>
		/// These values must stay matched to the wlanapi.dll layout: the read offsets below depend
		/// on them.
		/// </summary>
		const int VersionDelCliente = 2; // Windows Vista o posterior.
		const int OpcodeConexionActual = 7;
		const int EstadoConectado = 1;
		const int DesplazamientoDeLaLongitudDelSsid = 520;
		const int DesplazamientoDelSsid = 524;
		const int LargoMaximoDelSsid = 32;

		[DllImport("wlanapi.dll")]
		static extern int WlanOpenHandle(int versionDelCliente, nint reservado,
			out int versionNegociada, out nint manejador);

		[DllImport("wlanapi.dll")]
		static extern int WlanCloseHandle(nint manejador, nint reservado);

		[DllImport("wlanapi.dll")]
		static extern int WlanQueryInterface(nint manejador, ref Guid interfaz, int opcode, nint reservado,
			out int tamano, out nint datos, out int tipoDeOpcode);

		[DllImport("wlanapi.dll")]
		static extern void WlanFreeMemory(nint datos);

		[DllImport("wlanapi.dll")]
		static extern int WlanEnumInterfaces(nint manejador, nint reservado, out nint lista);

		/*
		 * El nombre (SSID) de la red a la que está conectado el adaptador, o null si no
		 * está conectado o no se puede saber.
		 */
		public static string? Ssid(Guid interfaz) {
			try {
				// A nonzero return is an error code; no handle was opened, so there is nothing to
				// close.
				if (WlanOpenHandle(VersionDelCliente, nint.Zero, out _, out nint manejador) != 0) {
					return null;
				}
				try {
					// A zero status with a null buffer is also treated as "unknown";
					// WlanFreeMemory is only reached for a non-null buffer.
					if (WlanQueryInterface(manejador, ref interfaz, OpcodeConexionActual, nint.Zero,
							out _, out nint datos, out _) != 0 || datos == nint.Zero) {
						return null;
					}
					try {
						// Only a connected adapter has an SSID worth reporting; any other state
						// gives null.
						if (Marshal.ReadInt32(datos, 0) != EstadoConectado) {
							return null;
						}
						// The length read from the buffer is capped at 32, so the copy never takes
						// more than 32 bytes whatever the buffer claims.
						int largo = Math.Min(Marshal.ReadInt32(datos, DesplazamientoDeLaLongitudDelSsid), LargoMaximoDelSsid);
						var bytes = new byte[largo];
						Marshal.Copy(datos + DesplazamientoDelSsid, bytes, 0, largo);
						// An empty SSID is reported as null, the same as "not known".
						return largo == 0 ? null : System.Text.Encoding.UTF8.GetString(bytes);
					} finally {
						// The buffer is freed before the handle is closed, because the finally
						// blocks unwind from the inside out.
						WlanFreeMemory(datos);
					}
				} finally {
					WlanCloseHandle(manejador, nint.Zero);
				}
			} catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or SEHException) {
				return null;
			}
		}

		/*
		 * Cuántos adaptadores inalámbricos tiene el equipo: 0 si no se pueden consultar,
		 * o null si no hay API y no se sabe.
		 */
		public static int? AdaptadoresWifi() {
			try {
				// The return values mean different things: 0 when the API is present but the call
				// fails, null only when the API is absent.
				if (WlanOpenHandle(VersionDelCliente, nint.Zero, out _, out nint manejador) != 0) {
					return 0;
				}
				try {
					if (WlanEnumInterfaces(manejador, nint.Zero, out nint lista) != 0 || lista == nint.Zero) {
						return 0;
					}
					try {
						// Only the first 32-bit field of the list is read: the count of adapters.
						return Marshal.ReadInt32(lista, 0);	// TamanoLista
					} finally {
						WlanFreeMemory(lista);
					}
				} finally {
					WlanCloseHandle(manejador, nint.Zero);
				}
			} catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or SEHException) {
				return null;
			}
		}
	}
}
