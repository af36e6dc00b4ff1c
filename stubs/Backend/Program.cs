// Stand-in del servidor de cuentas e IA de TorvoTec (ver AlmacenDeCuentas.cs). Escucha en
// http://127.0.0.1:5080 salvo que se le dé otra dirección con --urls.
TorvoTec.Stubs.Backend.ServidorDeCuenta.Crear(args).Run();
