/*
 * Builds whole HTML pages as strings for phones and screens on the local network: the guest's
 * session page, the event gallery, the live wall, a test page, a not-found page and the host's
 * remote. Most public methods build only a body and pass it to Plantilla, which adds the shared
 * document shell, title and optional event subtitle. Mural writes its own shell because it uses a
 * different stylesheet and script. Every translated text and URL goes through Codificar before it
 * reaches the markup, while titles go in raw because Plantilla encodes them itself.
 */
using System.Globalization;
using TorvoTec.Core.Idiomas;

namespace TorvoTec.RedLocal {
	/*
	 * Las páginas que se ven desde un móvil o una pantalla: el enlace de la foto del
	 * invitado, la galería del evento, el muro en directo y el mando del anfitrión.
	 *
	 * Es deliberadamente simple: HTML escrito a mano, con el estilo y el script servidos
	 * aparte. Los textos salen del idioma de la aplicación y se codifican antes de
	 * meterlos en la página.
	 */
	public static class PaginasDeRedLocal {
		/// <summary>
		/// Stylesheet and script for the Plantilla pages; they are linked by path rather than
		/// written into the page.
		/// </summary>
		public const string RutaDeEstilo = "/recursos/estilo.css";
		public const string RutaDelScript = "/recursos/mando.js";
		/// <summary>
		/// SVG path data placed directly into the d attribute of the remote's buttons; as constants
		/// they are not encoded.
		/// </summary>
		const string IconoDeFoto =
			"M20,4H16.83L15,2H9L7.17,4H4A2,2 0 0,0 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V6A2,2 0 0,0 20,4M20,18H4V6H8.05L9.88,4H14.12L15.95,6H20V18M12,7A5,5 0 0,0 7,12A5,5 0 0,0 12,17A5,5 0 0,0 17,12A5,5 0 0,0 12,7M12,15A3,3 0 0,1 9,12A3,3 0 0,1 12,9A3,3 0 0,1 15,12A3,3 0 0,1 12,15Z";
		const string IconoDeGif =
			"M19 3H5C3.9 3 3 3.9 3 5V19C3 20.1 3.9 21 5 21H19C20.1 21 21 20.1 21 19V5C21 3.9 20.1 3 19 3M10 10.5H7.5V13.5H8.5V12H10V13.7C10 14.4 9.5 15 8.7 15H7.3C6.5 15 6 14.3 6 13.7V10.4C6 9.7 6.5 9 7.3 9H8.6C9.5 9 10 9.7 10 10.3V10.5M13 15H11.5V9H13V15M17.5 10.5H16V11.5H17.5V13H16V15H14.5V9H17.5V10.5Z";
		const string IconoDeBoomerang =
			"M18.6,6.62C17.16,6.62 15.8,7.18 14.83,8.15L7.8,14.39C7.16,15.03 6.31,15.38 5.4,15.38C3.53,15.38 2,13.87 2,12C2,10.13 3.53,8.62 5.4,8.62C6.31,8.62 7.16,8.97 7.84,9.65L8.97,10.65L10.5,9.31L9.22,8.2C8.2,7.18 6.84,6.62 5.4,6.62C2.42,6.62 0,9.04 0,12C0,14.96 2.42,17.38 5.4,17.38C6.84,17.38 8.2,16.82 9.17,15.85L16.2,9.61C16.84,8.97 17.69,8.62 18.6,8.62C20.47,8.62 22,10.13 22,12C22,13.87 20.47,15.38 18.6,15.38C17.7,15.38 16.84,15.03 16.16,14.35L15,13.34L13.5,14.68L14.78,15.8C15.8,16.81 17.15,17.37 18.6,17.37C21.58,17.37 24,14.96 24,12C24,9 21.58,6.62 18.6,6.62Z";
		const string IconoDeVideo =
			"M15,8V16H5V8H15M16,6H4A1,1 0 0,0 3,7V17A1,1 0 0,0 4,18H16A1,1 0 0,0 17,17V13.5L21,17.5V6.5L17,10.5V7A1,1 0 0,0 16,6Z";
		/// <summary>
		/// Separate stylesheet and script used only by the wall page.
		/// </summary>
		public const string RutaDelEstiloDelMural = "/recursos/mural.css";
		public const string RutaDelScriptDelMural = "/recursos/mural.js";
		/// <summary>
		/// Text shown in the wall header when no logo URL is given; it is a constant, so it is
		/// written without encoding.
		/// </summary>
		const string WebDeLaMarca = "www.cabina.example";

		public static string Sesion(string nombreDelEvento, SesionEnPagina sesion) {
			// A GIF video is shown as an image, not a video player. With ImagenUrl null,
			// VideoEsGif true and VideoUrl "a.gif", the img shows a.gif, its download uses
			// DescargaDeVideoUrl, and videoUrl is null so no video element is written. If
			// ImagenUrl is set and the video is a GIF, the GIF is not shown at all.
			string? imagenParaMostrar = sesion.ImagenUrl ?? (sesion.VideoEsGif ? sesion.VideoUrl : null);
			string? descargaDelVisual = sesion.DescargaUrl ?? (sesion.VideoEsGif ? sesion.DescargaDeVideoUrl : null);
			string? videoUrl = sesion.VideoEsGif ? null : sesion.VideoUrl;
			string? descargaDelVideo = sesion.VideoEsGif ? null : sesion.DescargaDeVideoUrl;
			// True whenever an image is shown; the video's download button then gets the
			// "secundario" class so the photo button stays the main one.
			bool haySegundoBoton = imagenParaMostrar != null;
			// A null download URL does not throw, because Codificar turns null into an empty href.
			string fotoHtml = haySegundoBoton ? $"" +
				$"<figure class=\"foto\">\r\n  <img src=\"{Codificar(imagenParaMostrar!)}\" alt=\"{Texto("NRed_Pag_TuFoto")}\">\r\n</figure>\r\n" +
				$"<a class=\"boton\" href=\"{Codificar(descargaDelVisual!)}\" download>{Texto("NRed_Pag_DescargarFoto")}</a>" : string.Empty;
			string videoHtml = videoUrl == null ? string.Empty : $"" +
				$"<video src=\"{Codificar(videoUrl)}\" controls playsinline loop muted></video>\r\n" +
				$"<a class=\"boton{(haySegundoBoton ? " secundario" : string.Empty)}\" href=\"{Codificar(descargaDelVideo!)}\" download>{Texto("NRed_Pag_DescargarVideo")}</a>";
			// Titles use T rather than Texto because Plantilla encodes the title, and encoding
			// here too would escape it twice. If neither image nor video exists, the title is the
			// video one and the body holds only the help text.
			string titulo = haySegundoBoton ? TextosDelNucleo.T("NRed_Pag_TuFoto") : TextosDelNucleo.T("NRed_Pag_TuVideo");
			string cuerpo = $"" +
				$"{fotoHtml}\r\n{videoHtml}\r\n" +
				$"<p class=\"ayuda\">{Texto("NRed_Pag_AyudaGuardar")}</p>";
			return Plantilla(titulo, nombreDelEvento, cuerpo);
		}

		public static string Galeria(string nombreDelEvento, IReadOnlyList<ElementoDeGaleria> elementos) {
			// An empty list gets a plain message instead of an empty grid.
			if (elementos.Count == 0) {
				return Plantilla(TextosDelNucleo.T("NRed_Pag_GaleriaTitulo"), nombreDelEvento,
					"<p class=\"vacio\">" + Texto("NRed_Pag_Vacia") + "</p>");
			}
			var miniaturas = new System.Text.StringBuilder();
			foreach (ElementoDeGaleria elemento in elementos) {
				// Each thumbnail links to the full download, and the thumbnails load lazily.
				miniaturas.Append($"<a href=\"{Codificar(elemento.DescargaUrl)}\" download>" +
					$"<img src=\"{Codificar(elemento.MiniaturaUrl)}\" alt=\"\" loading=\"lazy\"></a>");
			}
			return Plantilla(TextosDelNucleo.T("NRed_Pag_GaleriaTitulo"), nombreDelEvento,
				$"<div class=\"rejilla\">{miniaturas}</div>" +
				$"<p class=\"ayuda\">{Texto("NRed_Pag_AyudaGuardar")}</p>");
		}

		/*
		 * El muro recoge en directo lo que se adjunte al evento y va a pantalla grande.
		 *
		 * logoUrl: ruta del logotipo del evento; si no hay, se pone la web de la marca.
		 */
		public static string Mural(string nombreDelEvento, string? logoUrl = null) {
			// A blank event name falls back to the generic wall title for the heading; the browser
			// tab title is always the generic one.
			string titulo = string.IsNullOrWhiteSpace(nombreDelEvento) ? TextosDelNucleo.T("NRed_Mural_Titulo") : nombreDelEvento;
			// The logo replaces the brand text only when logoUrl is non-null; an empty string
			// still produces an img with an empty src.
			string marca = logoUrl == null
				? $"<p class=\"marca\">{WebDeLaMarca}</p>"
				: $"<img class=\"logo\" src=\"{Codificar(logoUrl)}\" alt=\"\">";
			// In the served markup, main#muro is empty and #vacio is hidden; anything shown in
			// them is added in the browser by the wall script.
			return
				$"<!DOCTYPE html>\r\n" +
				$"<html lang=\"{CultureInfo.CurrentUICulture.TwoLetterISOLanguageName}\">\r\n" +
				$"<head>\r\n" +
				$"  <meta charset=\"utf-8\">\r\n" +
				$"  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n" +
				$"  <meta name=\"robots\" content=\"noindex, nofollow\">\r\n" +
				$"  <title>{Texto("NRed_Mural_Titulo")}</title>\r\n" +
				$"  <link rel=\"stylesheet\" href=\"{RutaDelEstiloDelMural}\">\r\n" +
				$"</head>\r\n" +
				$"<body>\r\n" +
				$"  <header>\r\n" +
				$"    <h1>{Codificar(titulo)}</h1>\r\n" +
				$"    {marca}\r\n" +
				$"  </header>\r\n" +
				$"  <main id=\"muro\"></main>\r\n" +
				$"  <p id=\"vacio\" class=\"vacio\" hidden>{Texto("NRed_Mural_Vacio")}</p>\r\n" +
				$"  <script src=\"{RutaDelScriptDelMural}\"></script>\r\n" +
				$"</body>\r\n" +
				$"</html>";
		}

		/// <summary>
		/// A fixed page with no event subtitle, since Plantilla gets null.
		/// </summary>
		public static string Prueba() => Plantilla(TextosDelNucleo.T("NRed_Pag_PruebaTitulo"), null,
			"<p class=\"vacio\">" + Texto("NRed_Pag_PruebaCuerpo") + "</p>");

		/// <summary>
		/// Same layout as Prueba, with the link-not-valid texts.
		/// </summary>
		public static string NoEncontrada() => Plantilla(TextosDelNucleo.T("NRed_Pag_EnlaceTitulo"), null,
			"<p class=\"vacio\">" + Texto("NRed_Pag_EnlaceCuerpo") + "</p>");

		/*
		 * El mando del anfitrión. Sus botones nacen ocultos y desactivados. Las etiquetas
		 * de cada estado de la sesión llegan ya traducidas en data-*.
		 */
		public static string Mando(string evento) {
			// Pairs of attribute name and translated label, one for each connection state, error
			// and session stage the remote can display.
			var etiquetasDeEstado = new[] {
				("data-desconectado", TextosDelNucleo.T("NRed_Mando_Desconectado")),
				("data-enlace-no-valido", TextosDelNucleo.T("NRed_Mando_EnlaceNoValido")),
				("data-orden-fallida", TextosDelNucleo.T("NRed_Mando_OrdenFallida")),
				("data-etapa-inactiva", TextosDelNucleo.T("NRed_Etapa_Inactiva")),
				("data-etapa-inicio", TextosDelNucleo.T("NRed_Etapa_Inicio")),
				("data-etapa-elegir-plantilla", TextosDelNucleo.T("NRed_Etapa_ElegirPlantilla")),
				("data-etapa-captura", TextosDelNucleo.T("NRed_Etapa_Captura")),
				("data-etapa-edicion", TextosDelNucleo.T("NRed_Etapa_Edicion")),
				("data-etapa-ocupada", TextosDelNucleo.T("NRed_Etapa_Ocupada")),
				("data-etapa-configuracion", TextosDelNucleo.T("NRed_Etapa_Configuracion")),
				("data-evento-cerrado", TextosDelNucleo.T("NRed_Mando_EventoCerrado"))
			};
			// Joined with spaces into the section tag. Each value is encoded so a quote in a
			// translation cannot end the attribute early.
			string atributos = string.Join(' ', etiquetasDeEstado
				.Select(e => $"{e.Item1}=\"{Codificar(e.Item2)}\""));
			// The script tag comes after the section, so the elements with these ids already exist
			// when it runs. The start buttons begin hidden and disabled, Cancel begins only
			// disabled, and #estado starts as "desconectado".
			string cuerpo = $"" +
				$"<section id=\"mando\" class=\"mando\" data-evento=\"{Codificar(evento)}\" {atributos}>\r\n" +
				$"  <header class=\"cabecera\">\r\n" +
				$"    <p class=\"evento\" id=\"nombre-evento\"></p>\r\n" +
				$"    <p class=\"estado\" id=\"estado\" data-estado=\"desconectado\"><span class=\"punto\"></span><span id=\"etapa\">…</span></p>\r\n" +
				$"  </header>\r\n" +
				$"\r\n" +
				$"  <h2 class=\"seccion\">{Texto("NRed_Mando_TituloEmpezar")}</h2>\r\n" +
				$"  <div class=\"experiencias\" id=\"experiencias\">\r\n" +
				$"    <button class=\"experiencia\" id=\"EmpezarFoto\" hidden disabled>\r\n" +
				$"      <svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"{IconoDeFoto}\"/></svg><span>{Texto("NRed_Mando_Modo_Foto")}</span>\r\n" +
				$"    </button>\r\n" +
				$"    <button class=\"experiencia\" id=\"EmpezarGif\" hidden disabled>\r\n" +
				$"      <svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"{IconoDeGif}\"/></svg><span>{Texto("NRed_Mando_Modo_Gif")}</span>\r\n" +
				$"    </button>\r\n" +
				$"    <button class=\"experiencia\" id=\"EmpezarBoomerang\" hidden disabled>\r\n" +
				$"      <svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"{IconoDeBoomerang}\"/></svg><span>{Texto("NRed_Mando_Modo_Boomerang")}</span>\r\n" +
				$"    </button>\r\n" +
				$"    <button class=\"experiencia\" id=\"EmpezarVideo\" hidden disabled>\r\n" +
				$"      <svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"{IconoDeVideo}\"/></svg><span>{Texto("NRed_Mando_Modo_Video")}</span>\r\n" +
				$"    </button>\r\n" +
				$"  </div>\r\n" +
				$"\r\n" +
				$"  <h2 class=\"seccion\">{Texto("NRed_Mando_TituloControl")}</h2>\r\n" +
				$"  <div class=\"control\">\r\n" +
				$"    <button class=\"boton peligro\" id=\"CancelarSesion\" disabled>{Texto("NRed_Mando_Cancelar")}</button>\r\n" +
				$"  </div>\r\n" +
				$"\r\n" +
				$"  <p class=\"aviso\" id=\"mensaje\" role=\"status\" hidden></p>\r\n" +
				$"</section>\r\n" +
				$"<script src=\"{RutaDelScript}\"></script>";
			// The event name travels only in data-evento, so the page shows no subtitle.
			return Plantilla(TextosDelNucleo.T("NRed_Pag_MandoTitulo"), null, cuerpo);
		}

		/// <summary>
		/// cuerpo is inserted exactly as given, so callers must encode anything they put in it. The
		/// subtitle paragraph is left out when the subtitle is null or whitespace. lang comes from
		/// the current UI culture's two-letter code.
		/// </summary>
		static string Plantilla(string titulo, string? subtitulo, string cuerpo) {
			return
				$"<!DOCTYPE html>\r\n" +
				$"<html lang=\"{CultureInfo.CurrentUICulture.TwoLetterISOLanguageName}\">\r\n" +
				$"<head>\r\n" +
				$"  <meta charset=\"utf-8\">\r\n" +
				$"  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n" +
				$"  <meta name=\"robots\" content=\"noindex, nofollow\">\r\n" +
				$"  <title>{Codificar(titulo)}</title>\r\n" +
				$"  <link rel=\"stylesheet\" href=\"{RutaDeEstilo}\">\r\n" +
				$"</head>\r\n" +
				$"<body>\r\n" +
				$"  <main>\r\n" +
				$"    <h1>{Codificar(titulo)}</h1>\r\n" +
				$"    {(string.IsNullOrWhiteSpace(subtitulo) ? string.Empty : "<p class=\"evento\">" + Codificar(subtitulo!) + "</p>")}\r\n" +
				$"    {cuerpo}\r\n" +
				$"  </main>\r\n" +
				$"</body>\r\n" +
				$"</html>";
		}

		/// <summary>
		/// Looks up a translated text and encodes it for use in HTML.
		/// </summary>
		static string Texto(string clave) => Codificar(TextosDelNucleo.T(clave));

		/// <summary>
		/// "&amp;" is replaced first so the entities added afterwards are not escaped again:
		/// "a&lt;b" becomes "a&amp;lt;b", not "a&amp;amp;lt;b". Null becomes an empty string. Both
		/// quote kinds are escaped, so the result is usable inside attributes as well as in text.
		/// </summary>
		static string Codificar(string valor) =>
			(valor ?? string.Empty)
				.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
				.Replace("\"", "&quot;").Replace("'", "&#39;");
	}
}
