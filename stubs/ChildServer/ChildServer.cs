// Stand-in for "any MCP server" that the bridge runs as a child process: a small MCP server on stdio
// with tools to try forwarding, refusals, time-outs, falls and catalogue changes. Not part of the library.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Talvivio.Mcp.Stubs {
    public static class ChildServer {
        public static void Main(string[] args) {
            // --tool NAME: una tool más que devuelve el texto, para probar las reglas de nombres.
            for (int i = 0; i + 1 < args.Length; i++) {
                if (args[i] == "--tool") {
                    _extras[args[i + 1]] = "Gives the text back.";
                }
            }
            string linea;
            while ((linea = Console.In.ReadLine()) != null) {
                JsonObject mensaje = null;
                try {
                    mensaje = JsonNode.Parse(linea) as JsonObject;
                } catch (Exception){ }
                // A line that is not a JSON object, or that lacks id or method, is skipped with no
                // reply. JSON-RPC 2.0 answers unparsable input with a -32700 parse error, but this
                // program does not. Notifications, which carry no id, correctly get no reply.
                if (mensaje == null || mensaje["id"] == null || mensaje["method"] == null) {
                    continue;
                }
                try {
                    Atender(mensaje["id"].DeepClone(), (string) mensaje["method"], mensaje["params"] as JsonObject);
                } catch (Exception Error) {
                    Fallar(mensaje["id"].DeepClone(), -32602, "Invalid arguments: " + Error.Message);
                }
            }
        }

        private static void Atender(JsonNode id, string metodo, JsonObject parametros) {
            if (metodo == "initialize") {
                Contestar(id, new JsonObject {
                    ["protocolVersion"] = (string) parametros?["protocolVersion"] ?? "2025-06-18",
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = true }, ["resources"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject { ["name"] = "child-server", ["version"] = "1.0.0" },
                    ["instructions"] = "A stand-in MCP server: echo, add, sleep, crash, grow and drop."
                });
            } else if (metodo == "ping") {
                Contestar(id, new JsonObject());
            } else if (metodo == "resources/list") {
                JsonObject nota = new JsonObject { ["uri"] = "memory://notes", ["name"] = "notes", ["mimeType"] = "text/plain" };
                Contestar(id, new JsonObject { ["resources"] = new JsonArray(nota) });
            } else if (metodo == "tools/list") {
                Contestar(id, new JsonObject { ["tools"] = Catalogo() });
            } else if (metodo == "tools/call") {
                Llamar(id, (string) parametros?["name"], parametros?["arguments"] as JsonObject);
            } else {
                Fallar(id, -32601, "Method not found: " + metodo);
            }
        }

        private static JsonArray Catalogo() {
            const string TEXTO = "{\"type\":\"object\",\"properties\":{\"text\":{\"type\":\"string\"}},\"required\":[\"text\"]}";
            JsonArray tools = new JsonArray {
                Tool("echo", "Gives the text back.", TEXTO, "{\"readOnlyHint\":true}"),
                Tool("add", "Adds a and b.", "{\"type\":\"object\",\"properties\":{\"a\":{\"type\":\"number\"},\"b\":{\"type\":\"number\"}}}", "{\"readOnlyHint\":true,\"idempotentHint\":true}"),
                Tool("sleep", "Answers after ms milliseconds.", "{\"type\":\"object\",\"properties\":{\"ms\":{\"type\":\"integer\"}}}", null),
                Tool("crash", "Exits without answering.", "{\"type\":\"object\"}", "{\"destructiveHint\":true}"),
                Tool("grow", "Adds an echo-like tool, or changes its description, and announces the change.", "{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\"},\"description\":{\"type\":\"string\"}}}", null),
                Tool("drop", "Removes a tool and announces the change.", "{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\"}}}", null)
            };
            lock (_extras) {
                foreach (KeyValuePair<string, string> extra in _extras) {
                    tools.Add(Tool(extra.Key, extra.Value, TEXTO, null));
                }
            }
            return tools;
        }

        private static JsonObject Tool(string nombre, string descripcion, string schema, string pistas) {
            JsonObject tool = new JsonObject { ["name"] = nombre, ["description"] = descripcion, ["inputSchema"] = JsonNode.Parse(schema) };
            if (pistas != null) {
                tool["annotations"] = JsonNode.Parse(pistas);
            }
            return tool;
        }

        private static void Llamar(JsonNode id, string nombre, JsonObject argumentos) {
            if (argumentos == null) {
                Fallar(id, -32602, "Invalid arguments: an object is expected");
                return;
            }
            string texto = argumentos["text"] is JsonValue valor && valor.TryGetValue(out string dado) ? dado : "";
            if (nombre == "echo") {
                Texto(id, texto, false);
            } else if (nombre == "add") {
                if (argumentos["a"] is JsonValue a && a.TryGetValue(out double x) && argumentos["b"] is JsonValue b && b.TryGetValue(out double y)) {
                    Texto(id, (x + y).ToString(CultureInfo.InvariantCulture), false);
                } else {
                    Texto(id, "a and b must be numbers", true);
                }
            } else if (nombre == "sleep") {
                int ms = (int) argumentos["ms"];
                Task.Delay(ms).ContinueWith(hecho => Texto(id, "slept " + ms + " ms", false));
            } else if (nombre == "crash") {
                Environment.Exit(3);
            } else if (nombre == "grow" || nombre == "drop") {
                string cual = (string) argumentos["name"];
                lock (_extras) {
                    if (nombre == "grow") {
                        _extras[cual] = (string) argumentos["description"] ?? "";
                    } else {
                        _extras.Remove(cual);
                    }
                }
                Texto(id, nombre + " " + cual, false);
                Escribir(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/tools/list_changed" });
            } else {
                bool existe;
                lock (_extras) {
                    existe = _extras.ContainsKey(nombre ?? "");
                }
                if (existe) {
                    Texto(id, texto, false);
                } else {
                    Fallar(id, -32602, "Unknown tool: " + nombre);
                }
            }
        }

        private static void Texto(JsonNode id, string texto, bool esError) {
            JsonObject bloque = new JsonObject { ["type"] = "text", ["text"] = texto };
            Contestar(id, new JsonObject { ["content"] = new JsonArray(bloque), ["isError"] = esError });
        }

        private static void Contestar(JsonNode id, JsonObject resultado) {
            Escribir(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = resultado });
        }

        private static void Fallar(JsonNode id, int codigo, string texto) {
            Escribir(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = codigo, ["message"] = texto } });
        }

        private static void Escribir(JsonObject mensaje) {
            lock (_escritura) {
                Console.Out.WriteLine(mensaje.ToJsonString());
                Console.Out.Flush();
            }
        }

        private static readonly Dictionary<string, string> _extras = new Dictionary<string, string>();
        private static readonly object _escritura = new object();
    }
}
