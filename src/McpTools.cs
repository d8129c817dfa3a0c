/*
 * Synchronous tools/list and tools/call helpers over an McpSession, with result objects that
 * report failures instead of throwing. List follows pagination until the last page. Call turns the
 * JSON-RPC outcome into an McpToolCall. McpToolAnnotations reads and writes the optional MCP tool
 * hints.
 */
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Talvivio.Mcp {
    /// <summary>
    /// tools/list y tools/call sobre una <see cref="McpSession"/>, síncronos:
    /// quien no quiera esperar los corre en otra tarea.
    /// </summary>
    public static class McpTools {
        /// <summary>El catálogo entero, siguiendo nextCursor hasta la última página.</summary>
        public static McpToolList List(McpSession sesion, int plazoMs) {
            // Example: page one returns 2 tools and nextCursor "c1"; page two returns 1 tool and
            // no cursor; the result has Count 3. If any page fails, the tools already gathered are
            // discarded. Each page has its own timeout, so a long listing can take several times
            // plazoMs in total.
            JsonArray todas = new JsonArray();
            string cursor = "";
            do {
                JsonObject parametros = new JsonObject();
                if (cursor.Length > 0) {
                    parametros["cursor"] = cursor;
                }
                McpReply respuesta = sesion.Request("tools/list", parametros, plazoMs);
                if (!respuesta.Ok) {
                    return new McpToolList { Reason = respuesta.Message };
                }
                JsonArray pagina = (respuesta.Result as JsonObject)?["tools"] as JsonArray;
                if (pagina == null) {
                    return new McpToolList { Reason = "the answer has no tools array" };
                }
                foreach (JsonNode tool in pagina) {
                    // Cloned because each tool node belongs to the response tree, and a node can
                    // have only one parent.
                    todas.Add(tool?.DeepClone());
                }
                // The loop ends when the cursor text is empty.
                cursor = McpChildBridge.Text(respuesta.Result, "nextCursor");
            } while (cursor.Length > 0);
            return new McpToolList { Ok = true, ToolsJson = todas.ToJsonString(), Count = todas.Count };
        }

        /// <summary>
        /// A blank tool name is refused before any request is sent. argumentosJson is parsed as the
        /// call's arguments.
        /// </summary>
        public static McpToolCall Call(McpSession sesion, string tool, string argumentosJson, int plazoMs) {
            if (string.IsNullOrWhiteSpace(tool)) {
                return new McpToolCall { Reason = "invalid_tool_name" };
            }
            JsonObject parametros = new JsonObject { ["name"] = tool, ["arguments"] = JsonNode.Parse(argumentosJson) };
            McpReply respuesta = sesion.Request("tools/call", parametros, plazoMs);
            if (!respuesta.Ok) {
                // "rpc_error" covers both errors sent by the server and replies that never came.
                // Answered and RpcCode tell them apart; a missing reply comes from the session
                // itself.
                return new McpToolCall { Reason = "rpc_error", RpcCode = respuesta.Code, RpcMessage = respuesta.Message, Answered = respuesta.Answered };
            }
            JsonObject resultado = respuesta.Result as JsonObject;
            bool esError = false;
            // A missing or non-boolean isError counts as false.
            if (resultado?["isError"] is JsonValue marca) {
                marca.TryGetValue(out esError);
            }
            // Ok means the RPC succeeded. A tool that ran and failed still has Ok true, with
            // IsError set. ContentJson is null when the result has no content.
            return new McpToolCall { Ok = true, IsError = esError, ContentJson = resultado?["content"]?.ToJsonString() };
        }
    }

    /// <summary>
    /// When Ok is false only Reason is set; ToolsJson stays null and Count stays 0.
    /// </summary>
    public class McpToolList {
        public bool Ok { get; internal set; }
        public string Reason { get; internal set; }
        public string ToolsJson { get; internal set; }
        public int Count { get; internal set; }
    }

    /// <summary>
    /// Ok with IsError is a tool failure; Ok false is a call that did not complete.
    /// </summary>
    public class McpToolCall {
        public bool Ok { get; internal set; }
        public string Reason { get; internal set; }
        public int RpcCode { get; internal set; }
        public string RpcMessage { get; internal set; }
        /// <summary>Si el error lo mandó el propio servidor, y no es un "sin respuesta".</summary>
        public bool Answered { get; internal set; }
        public bool IsError { get; internal set; }
        public string ContentJson { get; internal set; }
    }

    /// <summary>Las pistas MCP de una tool; cada una es opcional.</summary>
    public class McpToolAnnotations {
        public string Title { get; internal set; }
        /// <summary>
        /// null means the hint was not given, as opposed to false.
        /// </summary>
        public bool? ReadOnlyHint { get; internal set; }
        public bool? DestructiveHint { get; internal set; }
        public bool? IdempotentHint { get; internal set; }
        public bool? OpenWorldHint { get; internal set; }

        /// <summary>
        /// Returns null for anything that is not an object. A title that is not a string, or a hint
        /// that is not a boolean, is left unset.
        /// </summary>
        public static McpToolAnnotations FromJson(JsonNode nodo) {
            JsonObject objeto = nodo as JsonObject;
            if (objeto == null) {
                return null;
            }
            McpToolAnnotations pistas = new McpToolAnnotations();
            if (objeto["title"] is JsonValue titulo && titulo.TryGetValue(out string texto)) {
                pistas.Title = texto;
            }
            pistas.ReadOnlyHint = Pista(objeto, "readOnlyHint");
            pistas.DestructiveHint = Pista(objeto, "destructiveHint");
            pistas.IdempotentHint = Pista(objeto, "idempotentHint");
            pistas.OpenWorldHint = Pista(objeto, "openWorldHint");
            return pistas;
        }

        /// <summary>Solo las pistas dadas, siempre en el mismo orden: se comparan como texto.</summary>
        public JsonNode ToJson() {
            // Example: with only ReadOnlyHint true, the result is {"readOnlyHint":true}. Unset
            // hints are left out rather than written as null.
            JsonObject nodo = new JsonObject();
            if (Title != null) {
                nodo["title"] = Title;
            }
            Poner(nodo, "readOnlyHint", ReadOnlyHint);
            Poner(nodo, "destructiveHint", DestructiveHint);
            Poner(nodo, "idempotentHint", IdempotentHint);
            Poner(nodo, "openWorldHint", OpenWorldHint);
            return nodo;
        }

        /// <summary>
        /// A hint that is present but not a boolean, such as "yes", yields null.
        /// </summary>
        private static bool? Pista(JsonObject objeto, string clave) {
            if (objeto[clave] is JsonValue valor && valor.TryGetValue(out bool pista)) {
                return pista;
            }
            return null;
        }

        /// <summary>
        /// Writes the key only when the hint has a value.
        /// </summary>
        private static void Poner(JsonObject nodo, string clave, bool? pista) {
            if (pista.HasValue) {
                nodo[clave] = pista.Value;
            }
        }
    }
}
