/*
 * Drives the bridge from the client side. The constructor builds an McpServer and an McpChildren
 * over it. StartAsync launches the child processes and only then connects McpServer.RunAsync to
 * two anonymous pipes. The request methods write JSON-RPC lines into one pipe and read replies
 * from the other. Pedir and EsperarAviso share the Avisos count, so a notification read while a
 * reply is awaited still satisfies a later EsperarAviso. Calls must come one at a time after
 * StartAsync, and Dispose closes it all down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;
using Xunit;

namespace Talvivio.Mcp.Tests {
    /// <summary>
    /// El puente tal como lo junta el ejemplo: McpChildren con el hijo de
    /// prueba como proceso real, y un cliente que habla con McpServer.RunAsync
    /// por tuberías.
    /// </summary>
    internal sealed class Puente : IDisposable {
        public Puente(McpChildOptions opciones = null) {
            Opciones = opciones ?? new McpChildOptions();
            // Any Log callback in the given options is replaced, so every bridge log line lands in
            // Log for the tests to search.
            Opciones.Log = texto => Log.Enqueue(texto);
            Servidor = new McpServer("talvivio-test", "1.0.0");
            Hijos = new McpChildren(Servidor, Opciones);
        }

        public McpChildOptions Opciones { get; private set; }
        public McpServer Servidor { get; private set; }
        public McpChildren Hijos { get; private set; }
        public ConcurrentQueue<string> Log { get; } = new ConcurrentQueue<string>();
        /// <summary>Avisos que llegaron al cliente y nadie ha esperado aún.</summary>
        public int Avisos { get; private set; }

        public static McpChildSpec Spec(string alias, params string[] argumentos) {
            // The child is the ChildServer assembly beside the test binaries, run under dotnet;
            // extra arguments such as --tool NAME follow its path.
            List<string> todos = new List<string> { Path.Combine(AppContext.BaseDirectory, "ChildServer.dll") };
            todos.AddRange(argumentos);
            return new McpChildSpec { Alias = alias, Command = "dotnet", Arguments = todos };
        }

        public McpChild Hijo(string alias) {
            return Hijos.All.First(hijo => hijo.Alias == alias);
        }

        public async Task StartAsync(params McpChildSpec[] specs) {
            // Children start before the server loop exists, so their tools are already on the
            // server when the first request is read.
            await Hijos.StartAsync(specs);
            AnonymousPipeServerStream haciaServidor = new AnonymousPipeServerStream(PipeDirection.Out);
            AnonymousPipeServerStream haciaCliente = new AnonymousPipeServerStream(PipeDirection.In);
            // The server reads what _pedidos writes into haciaServidor, and it writes into
            // haciaCliente what _respuestas reads.
            TextReader entrada = new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, haciaServidor.ClientSafePipeHandle));
            TextWriter salida = new StreamWriter(new AnonymousPipeClientStream(PipeDirection.Out, haciaCliente.ClientSafePipeHandle));
            // AutoFlush sends each request line at once; if it were buffered, Pedir could wait for
            // a reply to a request the server never received.
            _pedidos = new StreamWriter(haciaServidor) { AutoFlush = true };
            _respuestas = new StreamReader(haciaCliente);
            _sirviendo = Task.Run(() => Servidor.RunAsync(entrada, salida));
        }

        /// <summary>Manda una petición y devuelve su respuesta entera; los avisos de por medio se cuentan.</summary>
        public async Task<JsonObject> Pedir(string metodo, JsonNode parametros) {
            // Ids count up from 1. Each Pedir waits for its own reply, so at most one request is
            // open at a time.
            _id += 1;
            JsonObject peticion = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = _id, ["method"] = metodo };
            if (parametros != null) {
                peticion["params"] = parametros;
            }
            await _pedidos.WriteLineAsync(peticion.ToJsonString());
            while (true) {
                JsonObject mensaje = await Siguiente();
                if (mensaje["method"] != null) {
                    // Any message with a method counts here, while EsperarAviso counts only
                    // list_changed; replies carrying another id are dropped.
                    Avisos += 1;
                } else if ((int) mensaje["id"] == _id) {
                    return mensaje;
                }
            }
        }

        /// <summary>El result de tools/call de esa tool.</summary>
        public async Task<JsonObject> Llamar(string tool, JsonNode argumentos) {
            JsonObject parametros = new JsonObject { ["name"] = tool };
            if (argumentos != null) {
                parametros["arguments"] = argumentos;
            }
            return (await Pedir("tools/call", parametros))["result"].AsObject();
        }

        /// <summary>El JSON del texto de un resultado de error del puente.</summary>
        public static JsonObject Detalle(JsonObject resultado) {
            Assert.True((bool) resultado["isError"]);
            return JsonNode.Parse((string) resultado["content"][0]["text"]).AsObject();
        }

        public async Task EsperarAviso() {
            // A notification already counted by Pedir is consumed without reading. Otherwise lines
            // are read, and all but list_changed are discarded, until one arrives.
            while (Avisos == 0) {
                JsonObject mensaje = await Siguiente();
                if ((string) mensaje["method"] == "notifications/tools/list_changed") {
                    Avisos += 1;
                }
            }
            Avisos -= 1;
        }

        public async Task<List<string>> Nombres() {
            JsonArray tools = (await Pedir("tools/list", null))["result"]["tools"].AsArray();
            return tools.Select(tool => (string) tool["name"]).ToList();
        }

        private async Task<JsonObject> Siguiente() {
            // WaitAsync raises a TimeoutException after 60 s of silence, so the test fails instead
            // of hanging.
            string linea = await _respuestas.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
            return JsonNode.Parse(linea).AsObject();
        }

        public void Dispose() {
            // Closing _pedidos ends the server's input; the wait for the serving task is capped at
            // 10 s.
            Hijos.Stop();
            _pedidos?.Dispose();
            _sirviendo?.Wait(TimeSpan.FromSeconds(10));
        }

        private StreamWriter _pedidos;
        private StreamReader _respuestas;
        private Task _sirviendo;
        private int _id;
    }
}
