// El mando de la cabina desde el móvil: lee la clave de #k=, consulta el estado y manda órdenes.
(function () {
  "use strict";
  var mando = document.getElementById("mando");
  if (!mando) return;

  var clave = new URLSearchParams(location.hash.slice(1)).get("k") || "";
  var base = location.pathname.replace(/\/+$/, "");
  var estado = document.getElementById("estado");
  var etapa = document.getElementById("etapa");
  var nombre = document.getElementById("nombre-evento");
  var mensaje = document.getElementById("mensaje");
  var cancelar = document.getElementById("CancelarSesion");
  var modos = { EmpezarFoto: "Foto", EmpezarGif: "Gif", EmpezarBoomerang: "Boomerang", EmpezarVideo: "Video" };
  var enviando = false;
  var ultimo = null;

  function etiqueta(clave) { return mando.getAttribute("data-" + clave) || ""; }

  function avisar(texto) {
    mensaje.textContent = texto || "";
    mensaje.hidden = !texto;
  }

  function pintar(e) {
    ultimo = e;
    var guion = String(e ? e.etapa : "").replace(/([a-z])([A-Z])/g, "$1-$2").toLowerCase();
    estado.setAttribute("data-estado", e ? "conectado" : "desconectado");
    if (e) etapa.textContent = etiqueta("etapa-" + guion) || e.etapa;
    nombre.textContent = e && e.nombreDelEvento ? e.nombreDelEvento : "";
    var disponibles = e && e.modosDisponibles ? e.modosDisponibles : [];
    Object.keys(modos).forEach(function (id) {
      var boton = document.getElementById(id);
      var hay = disponibles.indexOf(modos[id]) >= 0;
      boton.hidden = !hay;
      boton.disabled = enviando || !(e && e.puedeEmpezar && hay);
    });
    cancelar.disabled = enviando || !(e && e.puedeCancelar);
  }

  function caido(texto) {
    pintar(null);
    etapa.textContent = texto;
  }

  function consultar() {
    return fetch(base + "/estado", { headers: { "X-Clave-Cabina": clave }, cache: "no-store" })
      .then(function (r) {
        if (r.status === 403) { caido(etiqueta("enlace-no-valido")); return null; }
        if (r.status === 404) { caido(etiqueta("evento-cerrado")); return null; }
        if (!r.ok) throw new Error(String(r.status));
        return r.json();
      })
      .then(function (e) { if (e) pintar(e); })
      .catch(function () { caido(etiqueta("desconectado")); });
  }

  function ordenar(nombreDeOrden) {
    enviando = true;
    pintar(ultimo);
    fetch(base + "/orden/" + nombreDeOrden, { method: "POST", headers: { "X-Clave-Cabina": clave } })
      .then(function (r) {
        if (r.status === 204) avisar("");
        else if (r.status === 403) avisar(etiqueta("enlace-no-valido"));
        else if (r.status === 404) avisar(etiqueta("evento-cerrado"));
        else avisar(etiqueta("orden-fallida"));
      })
      .catch(function () { avisar(etiqueta("desconectado")); })
      .then(function () { enviando = false; return consultar(); });
  }

  Object.keys(modos).concat(["CancelarSesion"]).forEach(function (id) {
    document.getElementById(id).addEventListener("click", function () { ordenar(id); });
  });

  (function bucle() { consultar().then(function () { setTimeout(bucle, 2000); }); })();
})();
