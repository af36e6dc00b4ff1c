using TorvoTec.Core.Idiomas;

namespace TorvoTec.RedLocal {
	/*
	 * El enchufe entre la parte de la red y la cabina. La red se abre antes de que
	 * la cabina esté lista, así que la página llama al puente, y el puente cede la
	 * llamada a la cabina en cuanto se conecta. Cuando no hay cabina, las órdenes
	 * fallan con un mensaje claro en vez de quedarse esperando.
	 */
	public sealed class PuenteDeControlRemoto : IControlRemotoDeCabina {
		/// <summary>
		/// Volatile so page calls see the latest connected cabin.
		/// </summary>
		volatile IControlRemotoDeCabina? _destino;

		public void Conectar(IControlRemotoDeCabina destino) => _destino = destino;

		public void Desconectar(IControlRemotoDeCabina destino) {
			// Clears only if this cabin is still the target, so a late disconnect never drops a
			// newer connection.
			System.Threading.Interlocked.CompareExchange(ref _destino, null, destino);
		}

		public Task<EstadoDeCabinaRemoto> EstadoAsync() {
			return _destino?.EstadoAsync() ?? Task.FromResult(EstadoDeCabinaRemoto.Inactiva);
		}

		public Task<ResultadoDeOrdenRemota> EjecutarAsync(OrdenRemota orden) {
			// With no cabin connected, the call fails immediately.
			return _destino?.EjecutarAsync(orden)
				?? Task.FromResult(ResultadoDeOrdenRemota.Fallo(TextosDelNucleo.T("NRed_SinCabina")));
		}
	}
}
