/*
 * A stdio MCP server whose tool set can change while it serves. Each McpTool pairs its catalog
 * entry with an async handler. McpServer keeps the tools in a name-keyed table guarded by a lock
 * and reads one JSON-RPC message per line. It answers initialize, ping, tools/list and tools/call,
 * and runs each tools/call in its own task. All output, responses and list-changed notices alike,
 * goes through one writer that a semaphore serializes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;

namespace Talvivio.Mcp.Server {
    /// <summary>Una tool del servidor: lo que publica el catálogo y quién la atiende.</summary>
    public class McpTool {
        /// <summary>
        /// The handler receives the raw "arguments" node of the call. The server always passes
        /// CancellationToken.None.
        /// </summary>
        public McpTool(string name, string description, string schemaJson, McpToolAnnotations annotations, Func<JsonNode, CancellationToken, Task<JsonNode>> handler) {
            Name = name;
            Description = description;
            SchemaJson = schemaJson;
            Annotations = annotations;
            _manejador = handler;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string SchemaJson { get; private set; }
        public McpToolAnnotations Annotations { get; private set; }

        /// <summary>
        /// Returns the handler's task unchanged; any exception it throws becomes a -32603 error in
        /// AtenderAsync.
        /// </summary>
        internal Task<JsonNode> RunAsync(JsonNode argumentos, CancellationToken ct) {
            return _manejador(argumentos, ct);
        }

        private Func<JsonNode, CancellationToken, Task<JsonNode>> _manejador;
    }

    /// <summary>
    /// Builds tool-level failures that the client reads as the tool's output, unlike a JSON-RPC
    /// error.
    /// </summary>
    public static class McpToolResult {
        /// <summary>El CallToolResult de un fallo: el detalle como texto JSON, con isError.</summary>
        public static JsonNode ErrorJson(JsonObject detalle) {
            // Sin escapar comillas ni apóstrofos: ese texto lo lee un modelo.
            JsonObject bloque = new JsonObject { ["type"] = "text", ["text"] = detalle.ToJsonString(_legible) };
            // Example: {"reason":"x"} becomes one text block holding {"reason":"x"}, with isError
            // true.
            return new JsonObject { ["content"] = new JsonArray(bloque), ["isError"] = true };
        }

        /// <summary>
        /// Relaxed escaping applies only to the detail text; the outer message is serialized with
        /// the default options.
        /// </summary>
        private static readonly JsonSerializerOptions _legible = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    }

    /// <summary>
    /// Un servidor MCP sobre stdio con un juego de tools que puede cambiar
    /// mientras sirve.
    /// </summary>
    public class McpServer {
        /// <summary>
        /// Ordinal comparer: tool names are case-sensitive, so "Read" and "read" are different
        /// tools.
        /// </summary>
        public McpServer(string name, string version) {
            _nombre = name;
            _version = version;
            _tools = new Dictionary<string, McpTool>(StringComparer.Ordinal);
            _candado = new object();
            // One permit, waited on asynchronously, so that only one message is written at a time.
            _turnoDeEscritura = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// A tool with the same name replaces the old one. Clients are not notified here;
        /// NotifyToolsChanged does that.
        /// </summary>
        public void AddTool(McpTool tool) {
            lock (_candado) {
                _tools[tool.Name] = tool;
            }
        }

        public McpTool FindTool(string name) {
            lock (_candado) {
                McpTool tool;
                // A null name returns null without touching the dictionary, which rejects null
                // keys.
                return name != null && _tools.TryGetValue(name, out tool) ? tool : null;
            }
        }

        public void RemoveTool(string name) {
            lock (_candado) {
                _tools.Remove(name);
            }
        }

        /// <summary>Una copia: el vigilante de los hijos cambia el juego mientras se lista.</summary>
        public IEnumerable<McpTool> Tools() {
            lock (_candado) {
                return _tools.Values.ToList();
            }
        }

        /// <summary>
        /// A notification without an id; it is dropped when no RunAsync is serving.
        /// </summary>
        public Task NotifyToolsChanged() {
            return EscribirAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/tools/list_changed" });
        }

        /// <summary>Sirve hasta que se acaba la entrada, y contesta las llamadas que quedaban.</summary>
        public async Task RunAsync(TextReader entrada, TextWriter salida) {
            // Set before reading, so notifications can go out from the start of serving.
            _salida = salida;
            List<Task> llamadas = new List<Task>();
            string linea;
            while ((linea = await entrada.ReadLineAsync()) != null) {
                JsonObject mensaje = null;
                try {
                    // Lines that are not a JSON object, including arrays and invalid text, are
                    // skipped without any error reply.
                    mensaje = JsonNode.Parse(linea) as JsonObject;
                } catch (Exception){ }
                if (mensaje == null) {
                    continue;
                }
                // Cada llamada en su tarea: un hijo lento no para la lectura ni las demás.
                if (McpChildBridge.Text(mensaje, "method") == "tools/call") {
                    // Finished calls are pruned, so the list holds only calls still running.
                    llamadas.RemoveAll(llamada => llamada.IsCompleted);
                    llamadas.Add(Task.Run(() => AtenderAsync(mensaje)));
                } else {
                    // Other methods are answered inline and in order, so initialize is answered
                    // before the next line is read.
                    await AtenderAsync(mensaje);
                }
            }
            // Waits for the outstanding calls so their replies are written before the writer is
            // cleared.
            await Task.WhenAll(llamadas);
            _salida = null;
        }

        private async Task AtenderAsync(JsonObject mensaje) {
            JsonNode id = mensaje["id"];
            string metodo = McpChildBridge.Text(mensaje, "method");
            // Avisos y respuestas del cliente: no se contestan.
            if (id == null || metodo.Length == 0) {
                return;
            }
            // The id is cloned because a JsonNode can have only one parent, and this one already
            // belongs to the request.
            JsonObject respuesta = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
            try {
                JsonObject parametros = mensaje["params"] as JsonObject;
                if (metodo == "initialize") {
                    respuesta["result"] = Saludo(parametros);
                } else if (metodo == "ping") {
                    respuesta["result"] = new JsonObject();
                } else if (metodo == "tools/list") {
                    respuesta["result"] = new JsonObject { ["tools"] = Catalogo() };
                } else if (metodo == "tools/call") {
                    string nombre = McpChildBridge.Text(parametros, "name");
                    McpTool tool = FindTool(nombre);
                    if (tool == null) {
                        // An unknown tool gets -32602, invalid params, rather than a tool-level
                        // isError result.
                        respuesta["error"] = Fallo(-32602, "Unknown tool: " + nombre);
                    } else {
                        // A call with no params object throws here and is answered as a -32603
                        // error.
                        respuesta["result"] = await tool.RunAsync(parametros["arguments"], CancellationToken.None);
                    }
                } else {
                    respuesta["error"] = Fallo(-32601, "Method not found: " + metodo);
                }
            } catch (Exception Error) {
                // Removed so that the reply carries only the error.
                respuesta.Remove("result");
                respuesta["error"] = Fallo(-32603, Error.Message);
            }
            await EscribirAsync(respuesta);
        }

        /// <summary>
        /// Echoes the client's protocolVersion when one is given, otherwise offers its own.
        /// listChanged tells the client to expect list-changed notices.
        /// </summary>
        private JsonObject Saludo(JsonObject parametros) {
            string version = McpChildBridge.Text(parametros, "protocolVersion");
            return new JsonObject {
                ["protocolVersion"] = version.Length > 0 ? version : McpSession.PROTOCOL_VERSION,
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = true } },
                ["serverInfo"] = new JsonObject { ["name"] = _nombre, ["version"] = _version }
            };
        }

        /// <summary>
        /// Built from a snapshot of the tools. SchemaJson is parsed again for each listing, so each
        /// entry owns its own node.
        /// </summary>
        private JsonArray Catalogo() {
            JsonArray lista = new JsonArray();
            foreach (McpTool tool in Tools()) {
                JsonObject entrada = new JsonObject {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description ?? "",
                    ["inputSchema"] = JsonNode.Parse(tool.SchemaJson)
                };
                if (tool.Annotations != null) {
                    entrada["annotations"] = tool.Annotations.ToJson();
                }
                lista.Add(entrada);
            }
            return lista;
        }

        private static JsonObject Fallo(int codigo, string texto) {
            return new JsonObject { ["code"] = codigo, ["message"] = texto };
        }

        // Línea entera y de una en una; sin cliente delante no se escribe nada.
        private async Task EscribirAsync(JsonObject mensaje) {
            // Read once into a local, because RunAsync can clear _salida while a call is still
            // finishing.
            TextWriter salida = _salida;
            if (salida == null) {
                return;
            }
            // Replies from concurrent calls can finish together; the permit keeps each line whole
            // and flushed before the next.
            await _turnoDeEscritura.WaitAsync();
            try {
                await salida.WriteLineAsync(mensaje.ToJsonString());
                await salida.FlushAsync();
            } finally {
                _turnoDeEscritura.Release();
            }
        }

        private string _nombre;
        private string _version;
        private Dictionary<string, McpTool> _tools;
        private object _candado;
        private SemaphoreSlim _turnoDeEscritura;
        private volatile TextWriter _salida;
    }
}
