/*
 * Runs child MCP servers as processes and republishes their tools on an McpServer. McpChildren
 * launches every spec in parallel. For each one, McpChildTransport starts the process, and Saludar
 * performs the handshake over an McpSession on its stdin and stdout. After all children are
 * launched, McpChildTools publishes their tools once. A background thread then polls each live
 * session for tools-changed notices and resyncs that child. McpChildToolName builds the
 * ALIAS__tool names used for publishing and checks them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;

namespace Talvivio.Mcp.Server {
    /// <summary>Un hijo que lanzar: su alias y cómo se arranca.</summary>
    public class McpChildSpec {
        public string Alias { get; set; }
        public string Command { get; set; }
        public List<string> Arguments { get; set; }
    }

    /// <summary>
    /// El proceso de un hijo, con stdin/stdout para hablarle y su stderr
    /// volcado al log, para que esa tubería nunca se llene.
    /// </summary>
    internal class McpChildTransport {
        /// <summary>
        /// The constructor starts the process at once, and Process.Start throws if the command
        /// cannot be run; Lanzar catches that. Stdin and stdout are redirected for the session, and
        /// stderr is read line by line into the log.
        /// </summary>
        internal McpChildTransport(McpChildSpec spec, McpChildOptions opciones) {
            ProcessStartInfo inicio = new ProcessStartInfo(spec.Command);
            // A null Arguments list counts as no arguments. ArgumentList passes each entry as one
            // argument, with no quoting needed.
            foreach (string argumento in spec.Arguments ?? new List<string>()) {
                inicio.ArgumentList.Add(argumento);
            }
            // UTF-8 without a byte order mark, so the child's stdin does not begin with BOM bytes
            // in front of the first JSON line.
            UTF8Encoding utf8 = new UTF8Encoding(false);
            inicio.UseShellExecute = false;
            inicio.RedirectStandardInput = true;
            inicio.RedirectStandardOutput = true;
            inicio.RedirectStandardError = true;
            inicio.StandardInputEncoding = utf8;
            inicio.StandardOutputEncoding = utf8;
            inicio.StandardErrorEncoding = utf8;
            Process = new Process();
            Process.StartInfo = inicio;
            // The handler is attached before Start. A null Data marks the end of the stream and is
            // not logged.
            Process.ErrorDataReceived += (origen, linea) => {
                if (linea.Data != null) {
                    opciones.Note("mcp " + spec.Alias + " stderr: " + linea.Data);
                }
            };
            Process.Start();
            // BeginErrorReadLine is only valid once the process has started. Draining stderr keeps
            // a chatty child from blocking on a full pipe.
            Process.BeginErrorReadLine();
        }

        internal Process Process { get; private set; }

        /// <summary>
        /// Becomes false after Close or after the process exits. If HasExited throws, the transport
        /// counts as closed.
        /// </summary>
        internal bool IsOpen {
            get {
                try {
                    return !_cerrado && !Process.HasExited;
                } catch (Exception) {
                    return false;
                }
            }
        }

        /// <summary>
        /// The flag is set first, so IsOpen reports closed even if the kill fails. Kill(true) also
        /// ends the child's own descendants. An exception, such as one from the process exiting
        /// between the check and the kill, is swallowed.
        /// </summary>
        internal void Close() {
            _cerrado = true;
            try {
                if (!Process.HasExited) {
                    Process.Kill(true);
                }
            } catch (Exception){ }
        }

        /// <summary>
        /// Volatile, so a Close on one thread is seen by IsOpen reads on another.
        /// </summary>
        private volatile bool _cerrado;
    }

    /// <summary>
    /// Lanza los hijos, publica sus tools en el servidor y vigila sus avisos
    /// de catálogo nuevo.
    /// </summary>
    public class McpChildren {
        /// <summary>
        /// Nothing is started here: StartAsync launches the children and the watcher.
        /// </summary>
        public McpChildren(McpServer servidor, McpChildOptions opciones) {
            _servidor = servidor;
            _opciones = opciones;
            _herramientas = new McpChildTools(this, opciones);
            _parar = new ManualResetEventSlim(false);
            All = new List<McpChild>();
        }

        /// <summary>Todos los hijos, también los que no arrancaron (con su LastError).</summary>
        public List<McpChild> All { get; private set; }

        /// <summary>
        /// Builds a fresh list on each read, so callers iterate a snapshot filtered by IsAlive at
        /// that moment.
        /// </summary>
        public IEnumerable<McpChild> Alive { get { return All.Where(hijo => hijo.IsAlive).ToList(); } }

        /// <summary>Lanza cada hijo, publica las tools de los vivos y empieza a vigilarlos. Devuelve cuántas publicó.</summary>
        public async Task<int> StartAsync(IEnumerable<McpChildSpec> specs) {
            // Every spec is launched on the thread pool at the same time. WhenAll returns the
            // children in spec order. Lanzar turns start and handshake failures into a child with
            // LastError, so one bad entry does not sink the others.
            All.AddRange(await Task.WhenAll(specs.Select(spec => Task.Run(() => Lanzar(spec)))));
            int publicadas = _herramientas.Publish(_servidor);
            foreach (McpChild hijo in Alive) {
                _opciones.Note("mcp " + hijo.Alias + ": " + hijo.Tools + " tools found, " + hijo.Published + " published");
                foreach (McpChildRejection rechazo in hijo.NotPublished) {
                    _opciones.Note("mcp " + hijo.Alias + ": '" + rechazo.Tool + "' not published (" + rechazo.Reason + "): " + rechazo.Detail);
                }
            }
            // Background thread, so it does not keep the process alive. It starts after the first
            // Publish, so a resync cannot run alongside the initial publication.
            Thread vigia = new Thread(Vigilar);
            vigia.IsBackground = true;
            vigia.Start();
            return publicadas;
        }

        /// <summary>Un proceso nuevo para el hijo; null si salió bien, o por qué no.</summary>
        public async Task<string> RelaunchAsync(McpChild hijo) {
            // Launches a fresh child from the same spec. On failure the existing child is left
            // untouched and the new child's LastError is returned.
            McpChild nuevo = await Task.Run(() => Lanzar(hijo.Spec));
            if (nuevo.LastError != null) {
                return nuevo.LastError;
            }
            hijo.Replace(nuevo);
            return null;
        }

        /// <summary>
        /// Setting the event ends the watcher loop at its next wait. Every child in All is then
        /// closed, including those that never started.
        /// </summary>
        public void Stop() {
            _parar.Set();
            foreach (McpChild hijo in All) {
                hijo.Close();
            }
        }

        // Siempre devuelve un hijo: si no arrancó, cerrado y con LastError.
        private McpChild Lanzar(McpChildSpec spec) {
            // There are two failure stages. If the process cannot start, the child has no
            // transport or session. If the handshake fails, the process is closed and the reason
            // is stored.
            McpChild hijo;
            try {
                McpChildTransport transporte = new McpChildTransport(spec, _opciones);
                hijo = new McpChild(spec, transporte, new McpSession(transporte.Process.StandardOutput, transporte.Process.StandardInput));
            } catch (Exception Error) {
                hijo = new McpChild(spec, null, null);
                hijo.LastError = "could not start '" + spec.Command + "': " + Error.Message;
                _opciones.Note("mcp " + spec.Alias + ": " + hijo.LastError);
                return hijo;
            }
            hijo.RelaunchIntervalSeconds = _opciones.RelaunchIntervalSeconds;
            string motivo;
            try {
                // An exception thrown during the handshake, such as one from a malformed reply, is
                // treated as a failure reason just like a returned one.
                motivo = Saludar(hijo);
            } catch (Exception Error) {
                motivo = Error.Message;
            }
            if (motivo != null) {
                hijo.Close();
                hijo.LastError = motivo;
                _opciones.Note("mcp " + spec.Alias + ": launch failed: " + motivo);
            } else {
                _opciones.Note("mcp " + spec.Alias + ": launched, " + hijo.Tools + " tools found");
            }
            return hijo;
        }

        /// <summary>
        /// Handshake order: initialize, then notifications/initialized, then tools/list, then
        /// resources/list if the child offered resources. Each request waits up to GreetTimeoutMs.
        /// The reader must run first: Request blocks until the reader thread completes its pending
        /// reply, so without it every request would time out.
        /// </summary>
        private string Saludar(McpChild hijo) {
            int plazo = _opciones.GreetTimeoutMs;
            McpSession sesion = hijo.Session;
            sesion.StartReader();
            JsonObject saludo = new JsonObject {
                ["protocolVersion"] = McpSession.PROTOCOL_VERSION,
                ["capabilities"] = new JsonObject(),
                ["clientInfo"] = new JsonObject { ["name"] = _opciones.ClientName, ["version"] = _opciones.ClientVersion }
            };
            McpReply respuesta = sesion.Request("initialize", saludo, plazo);
            if (!respuesta.Ok) {
                return "initialize: " + respuesta.Message;
            }
            JsonObject resultado = respuesta.Result as JsonObject;
            // Instructions are kept only when the initialize result carries the field.
            hijo.Instructions = resultado?["instructions"] == null ? null : McpChildBridge.Text(resultado, "instructions");
            // Sent only after a successful initialize and before any further request, as the MCP
            // lifecycle requires.
            sesion.Notify("notifications/initialized");
            // A failed tool listing fails the whole launch. A resources problem below is only
            // recorded, and the launch still succeeds.
            McpToolList catalogo = McpTools.List(sesion, plazo);
            if (!catalogo.Ok) {
                return "tools/list: " + catalogo.Reason;
            }
            hijo.Catalog = catalogo.ToolsJson;
            hijo.Tools = catalogo.Count;
            // Resources are requested only when the child declared a resources capability.
            if (resultado?["capabilities"]?["resources"] != null) {
                McpReply recursos = sesion.Request("resources/list", new JsonObject(), plazo);
                JsonArray lista = (recursos.Result as JsonObject)?["resources"] as JsonArray;
                if (lista != null) {
                    hijo.Resources = lista.ToJsonString();
                } else {
                    // Tells apart an answered reply with no array from a reply that failed or
                    // never arrived.
                    hijo.ResourcesProblem = recursos.Ok ? "the answer has no resources array" : recursos.Message;
                }
            }
            return null;
        }

        // El latido: un hijo que avisó de un catálogo nuevo se vuelve a listar.
        private void Vigilar() {
            // Wait returns true once Stop sets the event, which ends the loop; otherwise it times
            // out every WatchIntervalMs. TakeToolsChanged clears the flag, so several notices
            // between ticks cause a single resync. Resyncs are awaited on this thread, one child
            // after another.
            while (!_parar.Wait(_opciones.WatchIntervalMs)) {
                foreach (McpChild hijo in Alive) {
                    if (hijo.Session.TakeToolsChanged()) {
                        _herramientas.ResyncAsync(hijo, _servidor).GetAwaiter().GetResult();
                    }
                }
            }
        }

        private McpServer _servidor;
        private McpChildOptions _opciones;
        private McpChildTools _herramientas;
        private ManualResetEventSlim _parar;
    }

    /// <summary>El nombre con el que se publica la tool de un hijo: ALIAS__tool.</summary>
    public static class McpChildToolName {
        /// <summary>
        /// El nombre publicado, o vacío con el motivo: "empty",
        /// "invalid_characters" o "name_too_long" (nunca se recorta).
        /// </summary>
        public static string Compose(string alias, string tool, int max, out string motivo) {
            // Checks run in order: empty tool name, then characters, then length. The alias is
            // checked too, because the whole name is tested. Example: alias "fs", tool
            // "read_file", max 64 gives "fs__read_file" (13 characters). Tool "read file" fails on
            // the space with invalid_characters.
            motivo = null;
            if (string.IsNullOrWhiteSpace(tool)) {
                motivo = "empty";
                return "";
            }
            string nombre = alias + "__" + tool;
            if (!nombre.All(letra => (letra >= 'A' && letra <= 'Z') || (letra >= 'a' && letra <= 'z') || (letra >= '0' && letra <= '9') || letra == '_' || letra == '-')) {
                motivo = "invalid_characters";
                return "";
            }
            if (nombre.Length > max) {
                motivo = "name_too_long";
                return "";
            }
            return nombre;
        }

        /// <summary>
        /// Same result as the overload above, with the reason discarded.
        /// </summary>
        public static string Compose(string alias, string tool, int max) {
            string motivo;
            return Compose(alias, tool, max, out motivo);
        }

        /// <summary>Lo que sigue al primer "__", o vacío si no lo hay.</summary>
        public static string ToolOf(string publicado) {
            // Splits at the first "__" only. "fs__read_file" gives "read_file", and "fs__a__b"
            // gives "a__b".
            int corte = publicado.IndexOf("__", StringComparison.Ordinal);
            return corte < 0 ? "" : publicado.Substring(corte + 2);
        }
    }

    /// <summary>Una tool del hijo que no se publicó, y por qué.</summary>
    public class McpChildRejection {
        /// <summary>
        /// Reason is the short code, such as those from Compose. Detail is free text, and
        /// StartAsync logs both.
        /// </summary>
        public McpChildRejection(string tool, string reason, string detail) {
            Tool = tool;
            Reason = reason;
            Detail = detail;
        }

        public string Tool { get; private set; }
        public string Reason { get; private set; }
        public string Detail { get; private set; }
    }

    /// <summary>Devuelve la tool para publicarla, null para apartarla.</summary>
    public delegate McpTool McpChildPublishHook(McpTool tool, string alias, string remoteName);
}
