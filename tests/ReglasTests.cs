/*
 * Tests the rules the bridge applies when publishing a child's tools: name checks, clashes, length
 * limit and the publish hook. They also test the static readers in McpChildBridge that turn child
 * JSON into text, schemas, content and tool arrays, and compare a published tool with a listed
 * one. The last test checks how McpChildTools tells a fallen child from a refusal or a timeout.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;
using Xunit;

namespace Talvivio.Mcp.Tests {
    public class ReglasTests {
        [Fact]
        public async Task SoloSePublicanLosNombresValidosYLibres() {
            using Puente puente = new Puente(new McpChildOptions { MaxToolNameLength = 30 });
            // The server already owns demo__add, so the child's add is rejected as name_taken and
            // this tool keeps its description.
            puente.Servidor.AddTool(new McpTool("demo__add", "Mine.", "{\"type\":\"object\"}", null, (args, ct) => Task.FromResult<JsonNode>(new JsonObject())));
            await puente.StartAsync(Puente.Spec("demo", "--tool", "bad name", "--tool", "a_very_long_tool_name_here_x", "--tool", "ok-name"));

            McpChild demo = puente.Hijo("demo");
            // Sorting by length fixes the order: 14, 27 and 42 characters.
            Assert.Equal(new[] { "add:name_taken", "bad name:invalid_characters", "a_very_long_tool_name_here_x:name_too_long" },
                demo.NotPublished.Select(rechazo => rechazo.Tool + ":" + rechazo.Reason).OrderBy(r => r.Length).ToArray());
            Assert.Equal("'bad name' is not a valid tool name (invalid_characters)", demo.NotPublished.First(r => r.Tool == "bad name").Detail);
            // Six base tools plus three extras make nine, minus three rejected leaves six, ok-name
            // among them.
            Assert.Equal(6, demo.Published);
            Assert.Equal("Mine.", puente.Servidor.FindTool("demo__add").Description);
            Assert.Contains("demo__ok-name", await puente.Nombres());
        }

        [Fact]
        public async Task ElGanchoPublicaApartaORechaza() {
            McpChildOptions opciones = new McpChildOptions { WatchIntervalMs = 50 };
            // Returning null hides the tool, returning one with another name rejects it as
            // hook_renamed, throwing rejects it as hook_failed, and returning the tool publishes
            // it. That leaves drop, echo and grow.
            opciones.PublishHook = (tool, alias, remoto) =>
                remoto == "add" ? null
                : remoto == "sleep" ? new McpTool("other", tool.Description, tool.SchemaJson, null, null)
                : remoto == "crash" ? throw new InvalidOperationException("no crashes")
                : tool;
            using Puente puente = new Puente(opciones);
            await puente.StartAsync(Puente.Spec("demo"));

            McpChild demo = puente.Hijo("demo");
            Assert.Equal(new[] { "add" }, demo.Hidden);
            Assert.Equal("hook_renamed", demo.NotPublished.Single(r => r.Tool == "sleep").Reason);
            Assert.Equal("hook_failed", demo.NotPublished.Single(r => r.Tool == "crash").Reason);
            Assert.Equal(new[] { "demo__drop", "demo__echo", "demo__grow" }, (await puente.Nombres()).OrderBy(n => n));

            // Lo apartado sigue apartado tras un catálogo nuevo.
            await puente.Llamar("demo__grow", new JsonObject { ["name"] = "extra", ["description"] = "x" });
            await puente.EsperarAviso();
            // The hook runs again on the new catalogue: extra passes through it, and add is hidden
            // again.
            Assert.Equal(new[] { "demo__drop", "demo__echo", "demo__extra", "demo__grow" }, (await puente.Nombres()).OrderBy(n => n));
            Assert.Equal(new[] { "add" }, demo.Hidden);
        }

        [Fact]
        public void LecturasDelPuente() {
            JsonNode nodo = JsonNode.Parse("{\"s\":\"x\",\"n\":3,\"b\":true,\"o\":{\"k\":1}}");
            // Strings come out unquoted, numbers, booleans and objects as JSON text, and a missing
            // key or a null node as "".
            Assert.Equal(new[] { "x", "3", "true", "{\"k\":1}", "" }, new[] { "s", "n", "b", "o", "no" }.Select(clave => McpChildBridge.Text(nodo, clave)));
            Assert.Equal("", McpChildBridge.Text(null, "s"));

            string generico = "{\"type\":\"object\",\"properties\":{},\"required\":[]}";
            Assert.Equal("{\"type\":\"string\"}", McpChildBridge.Schema(JsonNode.Parse("{\"inputSchema\":{\"type\":\"string\"}}")));
            // Without inputSchema, or with no node at all, an empty object schema takes its place.
            Assert.Equal(generico, McpChildBridge.Schema(JsonNode.Parse("{}")));
            Assert.Equal(generico, McpChildBridge.Schema(null));

            Assert.Equal("[{\"type\":\"image\"}]", McpChildBridge.Content("[{\"type\":\"image\"}]").ToJsonString());
            // Only a JSON array is kept as content blocks. A JSON object, non-JSON text and "" are
            // each wrapped in one text block holding the raw text, and null gives "".
            foreach (string crudo in new[] { "{\"a\":1}", "not json", "" }) {
                JsonNode bloques = McpChildBridge.Content(crudo);
                Assert.Equal(crudo, (string) bloques[0]["text"]);
            }
            Assert.Equal("", (string) McpChildBridge.Content(null)[0]["text"]);

            Assert.Equal(2, McpChildBridge.ToolsArray("[{},{}]").Count);
            // Only JSON array text yields tools; an object, non-JSON text or null gives none.
            Assert.Empty(McpChildBridge.ToolsArray("{}"));
            Assert.Empty(McpChildBridge.ToolsArray("nope"));
            Assert.Empty(McpChildBridge.ToolsArray(null));

            JsonNode remota = JsonNode.Parse("{\"name\":\"t\",\"description\":\"d\",\"inputSchema\":{\"type\":\"object\"},\"annotations\":{\"readOnlyHint\":true,\"title\":\"T\"}}");
            McpTool publicada = new McpTool("a__t", "d", "{\"type\":\"object\"}", McpChildBridge.Annotations(remota), null);
            Assert.True(McpChildBridge.SameAsPublished(publicada, remota));
            // Each change alters one of description, schema or annotations, and each one alone
            // must make the tools differ; null on either side never matches.
            foreach (string cambio in new[] { "{\"description\":\"e\"}", "{\"inputSchema\":{\"type\":\"array\"}}", "{\"annotations\":{\"readOnlyHint\":false}}", "{\"annotations\":null}" }) {
                JsonObject otra = remota.DeepClone().AsObject();
                foreach (var par in JsonNode.Parse(cambio).AsObject()) {
                    otra[par.Key] = par.Value?.DeepClone();
                }
                Assert.False(McpChildBridge.SameAsPublished(publicada, otra), cambio);
            }
            Assert.False(McpChildBridge.SameAsPublished(null, remota));
            Assert.False(McpChildBridge.SameAsPublished(publicada, null));
        }

        [Fact]
        public async Task CaidaFrenteARechazoYPlazo() {
            using Puente puente = new Puente();
            await puente.StartAsync(Puente.Spec("demo"));
            McpChild vivo = puente.Hijo("demo");
            // Built from a spec without being started, this child is not alive.
            McpChild muerto = new McpChild(Puente.Spec("ido"), null, null);
            McpToolCall bien = new McpToolCall { Ok = true };
            McpToolCall contestado = new McpToolCall { Reason = "rpc_error", RpcCode = -32000, Answered = true };
            McpToolCall sinRespuesta = new McpToolCall { Reason = "rpc_error", RpcCode = -32000 };
            McpToolCall plazo = new McpToolCall { Reason = "rpc_error", RpcCode = -32001 };
            McpToolCall plazoContestado = new McpToolCall { Reason = "rpc_error", RpcCode = -32001, Answered = true };
            McpToolCall nombre = new McpToolCall { Reason = "invalid_tool_name" };
            McpToolCall otro = new McpToolCall { Reason = "broken" };

            // No result, or a dead child, counts as a fall. A -32000 error is a fall only when
            // unanswered; unanswered -32001 and invalid_tool_name are not falls; an unknown reason
            // is one.
            Assert.True(McpChildTools.EsCaida(vivo, null));
            Assert.True(McpChildTools.EsCaida(muerto, bien));
            Assert.False(McpChildTools.EsCaida(vivo, bien));
            Assert.False(McpChildTools.EsCaida(vivo, contestado));
            Assert.True(McpChildTools.EsCaida(vivo, sinRespuesta));
            Assert.False(McpChildTools.EsCaida(vivo, plazo));
            Assert.False(McpChildTools.EsCaida(vivo, nombre));
            Assert.True(McpChildTools.EsCaida(vivo, otro));

            // Only -32001 without an answer counts as a timeout.
            Assert.True(McpChildTools.EsPlazoAgotado(plazo));
            Assert.False(McpChildTools.EsPlazoAgotado(plazoContestado));
            Assert.False(McpChildTools.EsPlazoAgotado(sinRespuesta));
            Assert.False(McpChildTools.EsPlazoAgotado(null));
        }
    }
}
