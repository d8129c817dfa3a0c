/*
 * End-to-end tests that run real child processes through Puente and check what the client sees.
 * They cover tools published as alias__name beside the server's own, calls forwarded and answered,
 * and how a child's refusal, a timeout and a crash are each reported. They also check the
 * rate-limited relaunch, driven by a replaced clock, and the bridge following the child's
 * catalogue through list_changed notifications. Each test builds and disposes its own Puente,
 * which stops its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;
using Xunit;

namespace Talvivio.Mcp.Tests {
    public class PuenteTests {
        [Fact]
        public async Task PublicaLasToolsDeCadaHijoJuntoALasPropias() {
            using Puente puente = new Puente();
            // Registered on the server before the children start, this tool keeps its plain name
            // with no alias prefix.
            puente.Servidor.AddTool(new McpTool("own", "An own tool.", "{\"type\":\"object\"}", null, (args, ct) => Task.FromResult<JsonNode>(new JsonObject())));
            // The gone child's command cannot start, yet StartAsync still completes and demo and
            // calc are published.
            await puente.StartAsync(Puente.Spec("demo"), Puente.Spec("calc"),
                new McpChildSpec { Alias = "gone", Command = "no-such-command-talvivio", Arguments = new List<string>() });

            JsonObject saludo = (await puente.Pedir("initialize", new JsonObject { ["protocolVersion"] = "2025-06-18" }))["result"].AsObject();
            Assert.True((bool) saludo["capabilities"]["tools"]["listChanged"]);
            Assert.Equal("talvivio-test", (string) saludo["serverInfo"]["name"]);
            Assert.NotNull((await puente.Pedir("ping", null))["result"]);

            JsonArray tools = (await puente.Pedir("tools/list", null))["result"]["tools"].AsArray();
            List<string> nombres = tools.Select(tool => (string) tool["name"]).ToList();
            List<string> esperados = new List<string> { "own" };
            foreach (string alias in new[] { "demo", "calc" }) {
                // Each child contributes its six tools as alias + "__" + name, so 13 names are
                // expected with own; both sides are sorted because order is not checked.
                esperados.AddRange(new[] { "echo", "add", "sleep", "crash", "grow", "drop" }.Select(tool => alias + "__" + tool));
            }
            Assert.Equal(esperados.OrderBy(n => n), nombres.OrderBy(n => n));
            // Description, inputSchema and annotations reach the client as the child listed them.
            JsonNode eco = tools.First(tool => (string) tool["name"] == "calc__echo");
            Assert.Equal("Gives the text back.", (string) eco["description"]);
            Assert.Equal("text", (string) eco["inputSchema"]["required"][0]);
            Assert.True((bool) eco["annotations"]["readOnlyHint"]);

            McpChild demo = puente.Hijo("demo");
            // With no name rejected, all six listed tools of demo are published.
            Assert.Equal(6, demo.Tools);
            Assert.Equal(6, demo.Published);
            Assert.StartsWith("A stand-in MCP server", demo.Instructions);
            Assert.Contains("memory://notes", demo.Resources);
            Assert.Null(demo.ResourcesProblem);
            McpChild ido = puente.Hijo("gone");
            Assert.False(ido.IsAlive);
            // A child that failed to start stays listed, not alive, with the start error naming
            // the command.
            Assert.Contains("no-such-command-talvivio", ido.LastError);
        }

        [Fact]
        public async Task ReenviaLaLlamadaAlHijo() {
            using Puente puente = new Puente();
            await puente.StartAsync(Puente.Spec("demo"));

            JsonObject eco = await puente.Llamar("demo__echo", new JsonObject { ["text"] = "hola" });
            Assert.Equal("[{\"type\":\"text\",\"text\":\"hola\"}]", eco["content"].ToJsonString());
            Assert.False((bool) eco["isError"]);
            // The child adds 2 and 3 as doubles and formats with the invariant culture, giving
            // "5".
            Assert.Equal("5", (string) (await puente.Llamar("demo__add", new JsonObject { ["a"] = 2, ["b"] = 3 }))["content"][0]["text"]);
            // "x" is not a number, so the child returns a normal result with isError true; this is
            // not a JSON-RPC error.
            Assert.True((bool) (await puente.Llamar("demo__add", new JsonObject { ["a"] = "x", ["b"] = 3 }))["isError"]);
            // Sin "arguments" el hijo recibe {}: con otra cosa lo rechazaría.
            Assert.False((bool) (await puente.Llamar("demo__echo", null))["isError"]);
        }

        [Fact]
        public async Task UnRechazoDelHijoNoLoRelanza() {
            using Puente puente = new Puente();
            await puente.StartAsync(Puente.Spec("demo"));

            // The number 5 is forwarded as arguments, and the child answers with a -32602 error.
            // The bridge turns that into an isError result whose text is JSON naming the error
            // kind, alias, tool, code and reason. Because the child answered, it stays alive and
            // is not relaunched.
            JsonObject error = Puente.Detalle(await puente.Llamar("demo__echo", 5));
            Assert.Equal("rpc_error", (string) error["error"]);
            Assert.Equal("demo", (string) error["alias"]);
            Assert.Equal("echo", (string) error["tool"]);
            Assert.Equal(-32602, (int) error["code"]);
            Assert.Equal("Invalid arguments: an object is expected", (string) error["reason"]);
            Assert.NotNull(error["recovery"]);
            Assert.Equal(0, puente.Hijo("demo").Relaunches);
            Assert.True(puente.Hijo("demo").IsAlive);
        }

        [Fact]
        public async Task UnPlazoAgotadoNoLoRelanza() {
            using Puente puente = new Puente(new McpChildOptions { CallTimeoutMs = 1000 });
            await puente.StartAsync(Puente.Spec("demo"));

            // The child delays its answer 5000 ms, past the 1000 ms limit. The call reports
            // call_timeout with that limit, no relaunch happens, and the next echo shows the same
            // child still serving.
            JsonObject error = Puente.Detalle(await puente.Llamar("demo__sleep", new JsonObject { ["ms"] = 5000 }));
            Assert.Equal("call_timeout", (string) error["error"]);
            Assert.Equal(1000, (int) error["timeout_ms"]);
            Assert.Equal(0, puente.Hijo("demo").Relaunches);
            Assert.Equal("sigue", (string) (await puente.Llamar("demo__echo", new JsonObject { ["text"] = "sigue" }))["content"][0]["text"]);
        }

        [Fact]
        public async Task UnHijoCaidoSeRelanzaUnaVezPorIntervalo() {
            using Puente puente = new Puente();
            await puente.StartAsync(Puente.Spec("demo"));
            McpChild demo = puente.Hijo("demo");
            DateTime ahora = new DateTime(2026, 1, 1);
            // The clock is frozen and moved by hand, so the relaunch interval can be crossed
            // without waiting.
            demo.Clock = () => ahora;

            // crash se cae también en el relanzado, y no hay un segundo.
            JsonObject caida = Puente.Detalle(await puente.Llamar("demo__crash", new JsonObject()));
            Assert.Equal("server_down", (string) caida["error"]);
            Assert.Equal("failed", (string) caida["relaunch"]);
            // The count is 1 even though the relaunched process also crashed, because that process
            // did start.
            Assert.Equal(1, demo.Relaunches);

            // At the same clock time the dead child is not relaunched: the full 60 s remain, so
            // retry_in_s is 60.
            JsonObject pronto = Puente.Detalle(await puente.Llamar("demo__echo", new JsonObject { ["text"] = "a" }));
            Assert.Equal("too_soon", (string) pronto["relaunch"]);
            Assert.Equal(60, (int) pronto["retry_in_s"]);
            Assert.Equal(1, demo.Relaunches);

            // 61 s is past the 60 s interval. The next call relaunches, succeeds, adds relaunched
            // and a note to the child's result, and clears LastError.
            ahora = ahora.AddSeconds(61);
            JsonObject vuelta = await puente.Llamar("demo__echo", new JsonObject { ["text"] = "b" });
            Assert.Equal("b", (string) vuelta["content"][0]["text"]);
            Assert.True((bool) vuelta["relaunched"]);
            Assert.Contains("NEW process", (string) vuelta["note"]);
            Assert.Equal(2, demo.Relaunches);
            Assert.Null(demo.LastError);

            // The next relaunch now cannot start. WaitForExit makes sure the process is already
            // dead when the call is made.
            demo.Spec.Command = "no-such-command-talvivio";
            demo.Process.Kill();
            demo.Process.WaitForExit();
            ahora = ahora.AddSeconds(61);
            JsonObject fallida = Puente.Detalle(await puente.Llamar("demo__echo", new JsonObject { ["text"] = "c" }));
            Assert.Equal("failed", (string) fallida["relaunch"]);
            Assert.Contains("could not start 'no-such-command-talvivio'", (string) fallida["reason"]);
            Assert.Equal(demo.LastError, (string) fallida["reason"]);
            // The count stays 2 because this relaunch started no process, unlike the crash case
            // above.
            Assert.Equal(2, demo.Relaunches);
        }

        [Fact]
        public async Task SigueElCatalogoDelHijo() {
            using Puente puente = new Puente(new McpChildOptions { WatchIntervalMs = 50 });
            await puente.StartAsync(Puente.Spec("demo"));

            await puente.Llamar("demo__grow", new JsonObject { ["name"] = "extra", ["description"] = "first" });
            // grow makes the child add extra and send list_changed; the bridge republishes and
            // notifies the client, which this waits for.
            await puente.EsperarAviso();
            Assert.Contains("demo__extra", await puente.Nombres());
            await puente.Llamar("demo__grow", new JsonObject { ["name"] = "extra", ["description"] = "second" });
            await puente.EsperarAviso();
            // A second grow with the same name changes only the description, and the published
            // tool follows it.
            Assert.Equal("second", puente.Servidor.FindTool("demo__extra").Description);
            // Every notification so far was consumed by a wait, so none are left over.
            Assert.Equal(0, puente.Avisos);

            // Un repaso sin cambios no le dice nada al cliente.
            McpChild demo = puente.Hijo("demo");
            // Re-listing an unchanged catalogue returns false. The ping that follows reads any
            // notification it might have sent, and none arrives.
            Assert.False(await new McpChildTools(puente.Hijos, puente.Opciones).ResyncAsync(demo, puente.Servidor));
            await puente.Pedir("ping", null);
            Assert.Equal(0, puente.Avisos);

            await puente.Llamar("demo__drop", new JsonObject { ["name"] = "extra" });
            await puente.EsperarAviso();
            Assert.DoesNotContain("demo__extra", await puente.Nombres());
            JsonObject llamada = await puente.Pedir("tools/call", new JsonObject { ["name"] = "demo__extra", ["arguments"] = new JsonObject() });
            // A withdrawn name is refused as a JSON-RPC error by the server, not returned as a
            // tool result.
            Assert.Equal(-32602, (int) llamada["error"]["code"]);

            // Un hijo que no contesta al listado conserva lo publicado.
            demo.Session.StopReader();
            // With the child's replies left unread, the listing never gets an answer; the resync
            // returns false and logs why.
            Assert.False(await new McpChildTools(puente.Hijos, puente.Opciones).ResyncAsync(demo, puente.Servidor));
            Assert.NotNull(puente.Servidor.FindTool("demo__echo"));
            Assert.Contains(puente.Log, linea => linea.Contains("Nothing is withdrawn"));
        }
    }
}
