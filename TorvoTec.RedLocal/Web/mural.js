// El mural: consulta la lista de fotos del evento cada pocos segundos y las muestra.
(function () {
  "use strict";
  var muro = document.getElementById("muro");
  var vacio = document.getElementById("vacio");
  var firma = null;

  function pintar(lista) {
    vacio.hidden = lista.length > 0;
    var nueva = lista.map(function (e) { return e.url; }).join("\n");
    if (nueva === firma) return;
    firma = nueva;
    muro.textContent = "";
    lista.forEach(function (e) {
      var img = document.createElement("img");
      img.src = e.url;
      img.alt = "";
      muro.appendChild(img);
    });
  }

  (function consultar() {
    fetch(location.pathname.replace(/\/+$/, "") + "/lista" + location.search, { cache: "no-store" })
      .then(function (r) { return r.ok ? r.json() : null; })
      .then(function (lista) { if (lista) pintar(lista); })
      .catch(function () { })
      .then(function () { setTimeout(consultar, 5000); });
  })();
})();
