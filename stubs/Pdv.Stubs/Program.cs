// Stand-in server: answers, on 127.0.0.1, the calls the program makes to outside services that
// these machines lack (the ERP back end, SEFAZ, the cloud card terminals, CEP lookup, WhatsApp).
// Start: dotnet run --project stubs/Pdv.Stubs -- --urls http://127.0.0.1:5080
var app = Pdv.Stubs.Servidor.Montar(args);
app.Run();
