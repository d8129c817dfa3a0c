using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;

namespace Talvivio.Mcp {
    /// <summary>
    /// Una conversación JSON-RPC con un servidor MCP: una línea JSON por
    /// mensaje, leída de su salida y escrita en su entrada.
    /// </summary>
    public class McpSession {
        public const string PROTOCOL_VERSION = "2025-06-18";

        // Los dos "sin respuesta": que el otro lado se cayó o dejó de hablar,
        // y que se agotó el plazo propio. McpChildTools los distingue por el código.
        internal const int SIN_RESPUESTA = -32000;
        internal const int FUERA_DE_PLAZO = -32001;

        public McpSession(TextReader entrada, TextWriter salida) {
            _entrada = entrada;
            _salida = salida;
            _pendientes = new Dictionary<string, TaskCompletionSource<McpReply>>();
            _candado = new object();
            _escritura = new object();
        }

        public void StartReader() {
            Thread hilo = new Thread(Leer);
            hilo.IsBackground = true;
            hilo.Start();
        }

        /// <summary>
        /// Deja de atender lo que llegue; lo que esperaba respuesta se da por
        /// no contestado.
        /// </summary>
        public void StopReader() {
            _parado = true;
            Cerrar("no answer: the reader was stopped");
        }

        /// <summary>
        /// Manda una petición y espera su respuesta como mucho
        /// <paramref name="plazoMs"/> ms; una respuesta que llega tarde se tira.
        /// </summary>
        public McpReply Request(string metodo, JsonNode parametros, int plazoMs) {
            TaskCompletionSource<McpReply> espera = new TaskCompletionSource<McpReply>(TaskCreationOptions.RunContinuationsAsynchronously);
            long id;
            lock (_candado) {
                if (_cerrada) {
                    return Fallo(SIN_RESPUESTA, "no answer: the server's output has ended");
                }
                _siguiente += 1;
                id = _siguiente;
                _pendientes[id.ToString()] = espera;
            }
            JsonObject mensaje = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = metodo };
            if (parametros != null) {
                mensaje["params"] = parametros;
            }
            if (!Escribir(mensaje)) {
                Quitar(id.ToString());
                return Fallo(SIN_RESPUESTA, "no answer: the server's input is closed");
            }
            if (espera.Task.Wait(plazoMs)) {
                return espera.Task.Result;
            }
            Quitar(id.ToString());
            return Fallo(FUERA_DE_PLAZO, "no answer within " + plazoMs + " ms");
        }

        public void Notify(string metodo) {
            Escribir(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = metodo });
        }

        /// <summary>
        /// Si el servidor avisó de que su catálogo cambió desde la última vez
        /// que se preguntó; la marca queda borrada.
        /// </summary>
        public bool TakeToolsChanged() {
            return Interlocked.Exchange(ref _cambiaronTools, 0) == 1;
        }

        private void Leer() {
            try {
                string linea;
                while (!_parado && (linea = _entrada.ReadLine()) != null) {
                    Atender(linea);
                }
            } catch (Exception){ }
            Cerrar("no answer: the server's output ended");
        }

        private void Atender(string linea) {
            JsonObject mensaje = null;
            try {
                mensaje = JsonNode.Parse(linea) as JsonObject;
            } catch (Exception){ }
            if (mensaje == null || _parado) {
                return;
            }
            string metodo = McpChildBridge.Text(mensaje, "method");
            JsonNode id = mensaje["id"];
            if (metodo.Length == 0) {
                TaskCompletionSource<McpReply> espera = null;
                lock (_candado) {
                    if (id == null || !_pendientes.Remove(id.ToJsonString(), out espera)) {
                        return;
                    }
                }
                JsonObject error = mensaje["error"] as JsonObject;
                if (error == null) {
                    espera.TrySetResult(new McpReply { Result = mensaje["result"], Answered = true });
                    return;
                }
                int codigo = 0;
                if (error["code"] is JsonValue valor) {
                    valor.TryGetValue(out codigo);
                }
                espera.TrySetResult(new McpReply { Code = codigo, Message = McpChildBridge.Text(error, "message"), Answered = true });
                return;
            }
            if (id == null) {
                if (metodo == "notifications/tools/list_changed") {
                    Interlocked.Exchange(ref _cambiaronTools, 1);
                }
                return;
            }
            JsonObject respuesta = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
            if (metodo == "ping") {
                respuesta["result"] = new JsonObject();
            } else {
                respuesta["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found: " + metodo };
            }
            Escribir(respuesta);
        }

        private void Cerrar(string motivo) {
            List<TaskCompletionSource<McpReply>> caidas;
            lock (_candado) {
                _cerrada = true;
                caidas = _pendientes.Values.ToList();
                _pendientes.Clear();
            }
            foreach (TaskCompletionSource<McpReply> espera in caidas) {
                espera.TrySetResult(Fallo(SIN_RESPUESTA, motivo));
            }
        }

        private void Quitar(string id) {
            lock (_candado) {
                _pendientes.Remove(id);
            }
        }

        private bool Escribir(JsonObject mensaje) {
            try {
                lock (_escritura) {
                    _salida.WriteLine(mensaje.ToJsonString());
                    _salida.Flush();
                }
                return true;
            } catch (Exception) {
                return false;
            }
        }

        private static McpReply Fallo(int codigo, string motivo) {
            return new McpReply { Code = codigo, Message = motivo, Answered = false };
        }

        private TextReader _entrada;
        private TextWriter _salida;
        private Dictionary<string, TaskCompletionSource<McpReply>> _pendientes;
        private object _candado;
        private object _escritura;
        private long _siguiente;
        private bool _cerrada;
        private volatile bool _parado;
        private int _cambiaronTools;
    }

    /// <summary>
    /// La respuesta a una petición: su result, o el error con su código y si
    /// lo mandó el servidor (Answered) o es de esta sesión.
    /// </summary>
    public class McpReply {
        public bool Ok { get { return Answered && Message == null; } }
        public JsonNode Result { get; internal set; }
        public int Code { get; internal set; }
        public string Message { get; internal set; }
        public bool Answered { get; internal set; }
    }
}
