/*
 * Reads a JSON config, starts one child MCP server per entry under "mcpServers", publishes their
 * tools on a single stdio server, and serves until standard input ends. It builds the specs, hands
 * them to McpChildren bound to the server, prints one status line per child to stderr, and only
 * then starts serving. Once serving ends it stops every child.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;

namespace Talvivio.Mcp.Example {
    /// <summary>
    /// Publica en stdio las tools de los servidores MCP que nombra un fichero
    /// {"mcpServers": {"ALIAS": {"command": ..., "args": [...]}}}.
    /// </summary>
    public static class Program {
        public static async Task<int> Main(string[] args) {
            // Usage errors go to stderr with exit code 2, because stdout is the protocol channel
            // once RunAsync starts.
            if (args.Length != 1) {
                Console.Error.WriteLine("usage: Example CONFIG.json");
                return 2;
            }
            List<McpChildSpec> specs = new List<McpChildSpec>();
            foreach (KeyValuePair<string, JsonNode> entrada in JsonNode.Parse(File.ReadAllText(args[0]))["mcpServers"].AsObject()) {
                McpChildSpec spec = new McpChildSpec { Alias = entrada.Key, Command = (string) entrada.Value["command"], Arguments = new List<string>() };
                // "args" is optional: if it is missing or is not an array, the child is launched
                // with an empty argument list.
                if (entrada.Value["args"] is JsonArray argumentos) {
                    foreach (JsonNode argumento in argumentos) {
                        spec.Arguments.Add((string) argumento);
                    }
                }
                specs.Add(spec);
            }
            McpServer servidor = new McpServer("talvivio-mcp-example", "1.0.0");
            // Child logs also go to stderr so that they never mix with the JSON-RPC lines on
            // stdout.
            McpChildOptions opciones = new McpChildOptions { Log = texto => Console.Error.WriteLine(texto) };
            McpChildren hijos = new McpChildren(servidor, opciones);
            // Children are launched and their tools published before serving starts, so the
            // client's first tools/list already sees them.
            await hijos.StartAsync(specs);
            foreach (McpChild hijo in hijos.All) {
                Console.Error.WriteLine(Linea(hijo));
            }
            // Returns when stdin reaches end of file; only after that are the child processes
            // stopped.
            await servidor.RunAsync(Console.In, Console.Out);
            hijos.Stop();
            return 0;
        }

        /// <summary>
        /// Dead children show their LastError; live ones show tool counts, each rejected tool with
        /// its detail, and the instructions, or "none".
        /// </summary>
        private static string Linea(McpChild hijo) {
            if (!hijo.IsAlive) {
                return hijo.Alias + ": down: " + hijo.LastError;
            }
            string linea = hijo.Alias + ": alive, " + hijo.Tools + " tools, " + hijo.Published + " published";
            foreach (McpChildRejection rechazo in hijo.NotPublished) {
                linea += "; not published '" + rechazo.Tool + "': " + rechazo.Detail;
            }
            return linea + "; instructions: " + (hijo.Instructions ?? "none");
        }
    }
}
