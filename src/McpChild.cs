using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;

namespace Talvivio.Mcp.Server {
    /// <summary>
    /// Lo puramente técnico con lo que el puente lee al hijo, separado de
    /// <see cref="McpChildren"/> para poder probarlo sin un proceso vivo al
    /// otro lado. Nada de aquí lanza nada ni toca estado: son lecturas de un
    /// objeto JSON.
    /// </summary>
    internal static class McpChildBridge {
        // El texto de <paramref name="clave"/> dentro de <paramref name="nodo"/>,
        // o vacío si falta. Si no es texto, se devuelve su JSON.
        //
        // GetValue falla en cuanto el nodo no es un texto, así que de los
        // objetos y las listas se queda lo que dicen en JSON, que se lo come
        // bien un modelo, aunque no sea lo que el hijo mandó.
        public static string Text(JsonNode nodo, string clave) {
            if (nodo == null) {
                return "";
            }
            JsonNode valor = nodo[clave];
            if (valor == null) {
                return "";
            }
            try {
                // Numbers and booleans also fail GetValue<string>, so they come back as their JSON
                // text: 3 becomes "3" and true becomes "true".
                return valor.GetValue<string>();
            } catch (Exception) {
                return valor.ToJsonString();
            }
        }

        // El schema de una tool remota tal como lo describe su catálogo, o -si
        // falta- uno que acepta cualquier objeto. Mejor uno genérico y que la
        // llamada falle allí con "Invalid arguments", que decide el que de verdad
        // la maneja.
        public static string Schema(JsonNode remota) {
            if (remota != null) {
                JsonNode schema = remota["inputSchema"];
                if (schema != null) {
                    return schema.ToJsonString();
                }
            }
            // The fallback accepts any object with no required fields. It is also the text
            // compared against on resync, so a tool without a schema stays equal to itself.
            return "{\"type\":\"object\",\"properties\":{},\"required\":[]}";
        }

        // Las pistas de la tool, tal como las lee McpToolAnnotations, o null si
        // no hay tool.
        public static McpToolAnnotations Annotations(JsonNode remota) {
            if (remota == null) {
                return null;
            }
            return McpToolAnnotations.FromJson(remota["annotations"]);
        }

        // Las pistas serializadas, o vacío si no hay. Sirve para comparar si una
        // tool cambió de verdad cuando llega el aviso de que su catálogo no es el
        // mismo que se publicó al conectarlo.
        public static string AnnotationsText(McpToolAnnotations pistas) {
            if (pistas == null) {
                return "";
            }
            return pistas.ToJson().ToJsonString();
        }

        // Si la tool de un hijo es la misma que ese hijo está publicando ahora.
        //
        // Mirar solo el nombre la daba por inalterada aunque el hijo le hubiera
        // cambiado la descripción o los argumentos. La description, el schema y
        // las pistas entran en la comparación: también viajan en el catálogo y
        // el modelo las lee para decidir qué pedir.
        public static bool SameAsPublished(McpTool publicada, JsonNode remota) {
            if (publicada == null || remota == null) {
                return false;
            }
            // Description and schema are compared as exact text. A reordered but equivalent schema
            // therefore counts as a change and is republished.
            if (!string.Equals(publicada.Description ?? "", Text(remota, "description") ?? "", StringComparison.Ordinal)) {
                return false;
            }
            if (!string.Equals(publicada.SchemaJson ?? "", Schema(remota) ?? "", StringComparison.Ordinal)) {
                return false;
            }
            return string.Equals(AnnotationsText(publicada.Annotations), AnnotationsText(Annotations(remota)), StringComparison.Ordinal);
        }

        // El "content" del CallToolResult de un hijo -un array de bloques, que es
        // su forma normal-, copiado tal cual llega: el puente solo transporta.
        // Si no es un array, el texto crudo se envuelve en un bloque de texto.
        public static JsonNode Content(string crudo) {
            // Empty or blank content, or anything that fails to parse, ends up as a single text
            // block holding the raw text.
            if (!string.IsNullOrWhiteSpace(crudo)) {
                try {
                    JsonNode nodo = JsonNode.Parse(crudo);
                    // Valid JSON that is not an array, such as an object or a string, is wrapped
                    // as text too, so the content field is always an array.
                    if (nodo != null && nodo is JsonArray) {
                        return nodo;
                    }
                } catch (Exception){ }
            }
            JsonObject bloque = new JsonObject();
            bloque["type"] = JsonValue.Create("text");
            bloque["text"] = JsonValue.Create(crudo ?? "");
            JsonArray bloques = new JsonArray();
            bloques.Add(bloque);
            return bloques;
        }

        // La lista de tools de un catálogo, o vacía si no es una lista.
        public static JsonArray ToolsArray(string texto) {
            if (string.IsNullOrWhiteSpace(texto)) {
                return new JsonArray();
            }
            try {
                if (JsonNode.Parse(texto) is JsonArray tools) {
                    return tools;
                }
            } catch (Exception){ }
            return new JsonArray();
        }
    }

    /// <summary>
    /// Cómo se relaciona el puente con un hijo concreto y con el servidor que
    /// está delante.
    /// </summary>
    public class McpChildOptions {
        public McpChildOptions() {
            ClientName = "talvivio-mcp-server";
            ClientVersion = VersionDeLaLibreria();
            GreetTimeoutMs = DEFAULT_GREET_TIMEOUT_MS;
            CallTimeoutMs = DEFAULT_CALL_TIMEOUT_MS;
            MaxToolNameLength = 64;
            RelaunchIntervalSeconds = DEFAULT_RELAUNCH_INTERVAL_S;
            WatchIntervalMs = DEFAULT_WATCH_INTERVAL_MS;
        }

        /// <summary>
        /// Por encima de esto se considera que el hijo se ha caído, no que tarda
        /// en arrancar.
        /// </summary>
        public const int DEFAULT_GREET_TIMEOUT_MS = 30000;

        /// <summary>
        /// Por encima de esto se da por perdida la llamada: el hijo leyó el
        /// mensaje y no contesta.
        /// </summary>
        public const int DEFAULT_CALL_TIMEOUT_MS = 240000;

        /// <summary>
        /// Cuánto tiene que pasar desde el último relanzamiento antes de mandar a
        /// lanzar otro. Es el único amarre contra un hijo que se cae en bucle.
        /// </summary>
        public const int DEFAULT_RELAUNCH_INTERVAL_S = 60;

        /// <summary>
        /// El latido del hilo que refresca el catálogo de cada hijo. Lo que lo
        /// acota es lo que tarda en notarse un catálogo nuevo y la carga que
        /// supone despertar a mirarlo.
        /// </summary>
        public const int DEFAULT_WATCH_INTERVAL_MS = 250;

        public string ClientName { get; set; }
        public string ClientVersion { get; set; }
        public int GreetTimeoutMs { get; set; }
        public int CallTimeoutMs { get; set; }
        public int MaxToolNameLength { get; set; }
        public int RelaunchIntervalSeconds { get; set; }

        /// <summary>
        /// El latido del hilo que vigila los hijos y refresca su catálogo: cada
        /// cuánto despierta a mirar si alguno avisó de un cambio.
        /// </summary>
        public int WatchIntervalMs { get; set; }

        public Action<string> Log { get; set; }

        /// <summary>
        /// Se llama con cada tool antes de publicarla: devolverla la publica,
        /// devolver null la aparta y devolverla con otro nombre la rechaza.
        /// </summary>
        public McpChildPublishHook PublishHook { get; set; }

        // Escribe en el log, si hay uno; un log que falla no para al puente.
        internal void Note(string texto) {
            // Without a log configured, every Note is a no-op.
            if (Log == null) {
                return;
            }
            try {
                Log(texto);
            } catch (Exception){ }
        }

        // La versión la da el ensamblado: un 1.0.0 escrito a mano se queda en eso
        // mientras lo que compila debajo avanza.
        private static string VersionDeLaLibreria() {
            try {
                Version v = typeof(McpChildOptions).Assembly.GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            } catch (Exception){ }
            return "0.0.0";
        }
    }

    /// <summary>
    /// Un programa MCP que corre como hijo del puente.
    ///
    /// Guarda su proceso, su catálogo y lo que no se pudo publicar, y lleva la
    /// cuenta de los relanzamientos, con un intervalo mínimo entre uno y otro.
    /// </summary>
    public class McpChild {

        internal McpChild(McpChildSpec spec, McpChildTransport transporte, McpSession sesion) {
            Spec = spec;
            Transport = transporte;
            Session = sesion;
            Tools = 0;
            Published = 0;
            Catalog = "";
            Instructions = null;
            Resources = "";
            ResourcesProblem = null;
            NotPublished = new List<McpChildRejection>();
            Hidden = new List<string>();
            Relaunches = 0;
            RelaunchIntervalSeconds = McpChildOptions.DEFAULT_RELAUNCH_INTERVAL_S;
            Clock = () => DateTime.UtcNow;
            _candado = new object();
            _sincronizando = false;
            _ultimoIntento = DateTime.MinValue;
            _turno = new SemaphoreSlim(1, 1);
        }

        public McpChildSpec Spec { get; private set; }
        public string Alias { get { return Spec.Alias; } }
        internal McpChildTransport Transport { get; private set; }
        internal McpSession Session { get; private set; }

        /// <summary>
        /// Tools que anuncia el catálogo del hijo.
        /// </summary>
        public int Tools { get; internal set; }

        /// <summary>El tools/list crudo del hijo, para diagnóstico en stderr.</summary>
        public string Catalog { get; internal set; }

        /// <summary>
        /// Las instructions que el hijo dio al saludar, o null si no dio ninguna.
        /// </summary>
        public string Instructions { get; internal set; }

        /// <summary>
        /// La lista de recursos del hijo, o vacío si no dio ninguna.
        /// </summary>
        public string Resources { get; internal set; }

        /// <summary>
        /// Por qué no se pudo leer la lista de recursos del hijo, o null si no
        /// hubo problema.
        /// </summary>
        public string ResourcesProblem { get; internal set; }

        /// <summary>Tools realmente registradas (el catálogo filtrado).</summary>
        public int Published { get; internal set; }

        /// <summary>Las que el hijo pidió publicar y el puente no se las dejó registrar.</summary>
        public List<McpChildRejection> NotPublished { get; private set; }

        /// <summary>
        /// Nombres remotos que el gancho de publicación apartó. A diferencia de
        /// <see cref="NotPublished"/>, no son fallos.
        /// </summary>
        public List<string> Hidden { get; private set; }

        public bool IsAlive { get { return Transport != null && Transport.IsOpen; } }
        public Process Process { get { return Transport == null ? null : Transport.Process; } }
        public int Relaunches { get; internal set; }
        public string LastError { get; internal set; }

        /// <summary>Reloj inyectable: el intervalo de relanzamiento se prueba sin dormirse.</summary>
        public Func<DateTime> Clock { get; set; }
        public int RelaunchIntervalSeconds { get; internal set; }

        internal void Replace(McpChild nuevo) {
            if (nuevo == null) {
                return;
            }
            // The old session reader and transport are closed before the new ones are taken, so
            // two readers are never left on one child.
            Close();
            Transport = nuevo.Transport;
            Session = nuevo.Session;
            Tools = nuevo.Tools;
            Catalog = nuevo.Catalog;
            // Lo que dijo el nuevo proceso, que es el que hay ahora.
            Instructions = nuevo.Instructions;
            Resources = nuevo.Resources;
            ResourcesProblem = nuevo.ResourcesProblem;
            // This increment is the signal TrasLaCaidaAsync compares against to spot a relaunch
            // done by another call.
            Relaunches = Relaunches + 1;
            LastError = null;
        }

        /// <summary>
        /// This is a non-blocking guard. A second resync of the same child returns false at once
        /// instead of queueing, so overlapping catalogue notices collapse into one pass.
        /// </summary>
        internal bool EnterSync() {
            lock (_candado) {
                if (_sincronizando) {
                    return false;
                }
                _sincronizando = true;
                return true;
            }
        }

        internal void LeaveSync() {
            lock (_candado) {
                _sincronizando = false;
            }
        }

        /// <summary>
        /// Segundos que faltan para poder relanzarlo; 0 si ya se puede. Si nunca
        /// se intentó, el primer relanzamiento no espera.
        /// </summary>
        public int SecondsUntilRelaunch() {
            DateTime ultimo;
            lock (_candado) {
                ultimo = _ultimoIntento;
            }
            // MinValue means no attempt has been stamped yet, so the first relaunch has no wait.
            if (ultimo == DateTime.MinValue) {
                return 0;
            }
            // Clock is injectable, so the elapsed time comes from the same source MarkAttempt
            // stamped with.
            double desde = (Clock() - ultimo).TotalSeconds;
            if (desde >= RelaunchIntervalSeconds) {
                return 0;
            }
            // The result is rounded up, so it never tells the client 0 while the interval is still
            // running. For example, with an interval of 60 s and 12.4 s elapsed, 47.6 becomes 48.
            return (int) Math.Ceiling(RelaunchIntervalSeconds - desde);
        }

        internal void MarkAttempt() {
            lock (_candado) {
                _ultimoIntento = Clock();
            }
        }

        // El relanzamiento va de uno en uno POR HIJO, no solo por la marca del
        // último intento.
        //
        // La marca solo se escribe al entrar en el relanzamiento y las llamadas
        // la miran en dos tiempos, así que dos llamadas a la vez que veían el
        // proceso caído entraban las dos en Relaunch y levantaban dos copias
        // del mismo programa. Aquí lo mira la que entra la primera.
        internal async Task WaitTurnAsync() {
            await _turno.WaitAsync();
        }

        internal void ReleaseTurn() {
            try {
                // Any exception from Release is swallowed, so a failing release cannot replace the
                // result already being returned from the finally block.
                _turno.Release();
            } catch (Exception){ }
        }

        /// <summary>
        /// Each part is closed in its own try, so a failing reader stop still lets the transport
        /// close.
        /// </summary>
        internal void Close() {
            try {
                if (Session != null) {
                    Session.StopReader();
                }
            } catch (Exception){ }
            try {
                if (Transport != null) {
                    Transport.Close();
                }
            } catch (Exception){ }
        }

        private object _candado;
        private bool _sincronizando;
        private DateTime _ultimoIntento;
        private SemaphoreSlim _turno;
    }

    /// <summary>
    /// El puente entre un cliente stdio y los MCP que viven detrás: las tools de
    /// cada hijo publicadas con su alias por delante, y cada llamada reenviada al
    /// proceso que corresponde.
    ///
    /// Si el hijo se cayó, lo relanza una vez y repite la llamada; el resultado
    /// se empaqueta para el cliente.
    /// </summary>
    internal class McpChildTools {

        internal McpChildTools(McpChildren hijos, McpChildOptions opciones) {
            _hijos = hijos;
            _opciones = opciones;
        }

        internal int Publish(McpServer servidor) {
            int total = 0;
            foreach (McpChild hijo in _hijos.Alive) {
                // The counters and lists are reset per child before publishing, so calling Publish
                // again does not add to the previous run's counts.
                hijo.Published = 0;
                hijo.NotPublished.Clear();
                hijo.Hidden.Clear();
                // A catalogue that is not a JSON array yields no tools rather than an error.
                foreach (JsonNode herramienta in McpChildBridge.ToolsArray(hijo.Catalog)) {
                    if (Publicar(hijo, servidor, herramienta)) {
                        total += 1;
                    }
                }
            }
            return total;
        }

        private bool Publicar(McpChild hijo, McpServer servidor, JsonNode remota) {
            string motivo;
            string nombre = McpChildBridge.Text(remota, "name");
            string publicado = McpChildToolName.Compose(hijo.Alias, nombre, _opciones.MaxToolNameLength, out motivo);
            // An empty composed name means Compose refused it. The reason it gave is kept for the
            // rejection list.
            if (publicado.Length == 0) {
                hijo.NotPublished.Add(new McpChildRejection(nombre, motivo, PorQue(motivo, hijo.Alias, nombre, _opciones.MaxToolNameLength)));
                return false;
            }
            if (servidor.FindTool(publicado) != null) {
                // Ya la tiene otro antes que este hijo: no se pisa, la primera se queda.
                hijo.NotPublished.Add(new McpChildRejection(nombre, "name_taken",
                    "there was already a tool called '" + publicado + "': the earlier one stays"));
                return false;
            }
            // Every forwarded call goes to the remote name, not to the published one.
            McpTool tool = new McpTool(
                publicado,
                McpChildBridge.Text(remota, "description"),
                McpChildBridge.Schema(remota),
                McpChildBridge.Annotations(remota),
                (args, ct) => ForwardAsync(hijo, nombre, args, ct, servidor));
            if (_opciones.PublishHook != null) {
                McpTool filtrada;
                try {
                    filtrada = _opciones.PublishHook(tool, hijo.Alias, nombre);
                } catch (Exception Error) {
                    hijo.NotPublished.Add(new McpChildRejection(nombre, "hook_failed",
                        "the publish hook threw: " + Error.Message));
                    return false;
                }
                // Null means hidden, not failed. A resync keeps it hidden for as long as the child
                // still lists it.
                if (filtrada == null) {
                    // El gancho la apartó: no es un fallo.
                    hijo.Hidden.Add(nombre);
                    return false;
                }
                // The name must stay exactly the composed one, compared ordinally, because
                // PublicadasDe and Retirar find the tool again by that name.
                if (filtrada != null && !string.Equals(filtrada.Name, publicado, StringComparison.Ordinal)) {
                    // El nombre sale de McpChildToolName.Compose y es el vínculo con
                    // el hijo al reenviar: devolver otro rompería cada llamada sin
                    // error visible.
                    hijo.NotPublished.Add(new McpChildRejection(nombre, "hook_renamed",
                        "the hook returned the tool with another name ('" + filtrada.Name + "'), and the name is what ties the tool to its child"));
                    return false;
                }
                tool = filtrada;
            }
            // The tool is added only after every check has passed. A rejected tool never reaches
            // the server.
            servidor.AddTool(tool);
            hijo.Published = hijo.Published + 1;
            return true;
        }

        /// <summary>
        /// Vuelve a preguntarle al hijo por sus herramientas y deja el catálogo
        /// del servidor al día: las que se fueron o cambiaron se dan de baja y
        /// las que llegaron se publican. Así el cliente no se queda mirando un
        /// catálogo que ya cambió. Devuelve true si algo cambió.
        /// </summary>
        internal async Task<bool> ResyncAsync(McpChild hijo, McpServer servidor) {
            if (hijo == null || servidor == null) {
                return false;
            }
            // A resync already in progress for this child means this one does nothing and reports
            // no change. The finally block below releases the flag only when this call took it.
            if (!hijo.EnterSync()) {
                return false;
            }
            try {
            McpSession sesion = hijo.Session;
            int plazo = _opciones.GreetTimeoutMs;
            // The catalogue request runs off the calling thread with the greet timeout, so a
            // silent child costs at most GreetTimeoutMs.
            McpToolList catalogo = await Task.Run(() =>
                McpTools.List(sesion, plazo));
            // The failure path returns inside the try, and the finally still clears the sync flag.
            if (catalogo == null || !catalogo.Ok) {
                // El hijo no contestó al pedirle el catálogo: lo publicado se
                // queda tal cual, en vez de dar de baja lo que ya estaba bien.
                _opciones.Note("mcp " + hijo.Alias + ": catalog change announced, but it did not answer when asked (" + Motivo(catalogo) + "). Nothing is withdrawn");
                return false;
            }

            // The previous state is read from the server itself by the alias prefix, not from
            // hijo.Catalog. Whatever is actually registered is what gets compared.
            Dictionary<string, McpTool> anteriores = PublicadasDe(hijo, servidor);
            Dictionary<string, JsonNode> nuevas = PorNombre(McpChildBridge.ToolsArray(catalogo.ToolsJson));

            int recienllegadas = 0;
            int bajas = 0;
            int modificadas = 0;
            foreach (KeyValuePair<string, McpTool> antigua in anteriores) {
                bool sigue = nuevas.ContainsKey(antigua.Key);
                // A tool is left untouched only when it still exists and its description, schema
                // and annotations are identical. A changed tool is withdrawn here and published
                // again below.
                if (sigue && McpChildBridge.SameAsPublished(antigua.Value, nuevas[antigua.Key])) {
                    continue;
                }
                if (Retirar(hijo, servidor, antigua.Key)) {
                    if (sigue) {
                        // A withdrawn tool that still exists counts as modified and is re-added
                        // below without raising the new-tool count.
                        modificadas = modificadas + 1;
                    } else {
                        bajas = bajas + 1;
                    }
                }
            }

            // Los rechazos del último intento se sustituyen por los de este: si una
            // tool ya no existe, su anotación no puede seguir diciendo que se falló.
            hijo.NotPublished.Clear();
            // Lo apartado que ya no figura en el catálogo deja de contarse.
            foreach (string apartada in hijo.Hidden.ToArray()) {
                if (!nuevas.ContainsKey(apartada)) {
                    hijo.Hidden.Remove(apartada);
                }
            }

            // Se publican las que no están apartadas ni ya en el servidor.
            foreach (KeyValuePair<string, JsonNode> herramienta in nuevas) {
                if (hijo.Hidden.Contains(herramienta.Key)) {
                    continue;
                }
                string nombre = McpChildToolName.Compose(hijo.Alias, herramienta.Key, _opciones.MaxToolNameLength);
                // Tools that survived unchanged are still on the server, so they are skipped. An
                // empty composed name falls through to Publicar, which records the rejection.
                if (nombre.Length > 0 && servidor.FindTool(nombre) != null) {
                    continue;
                }
                // Only names absent from the previous set count as arrivals. Re-publishing a
                // modified tool was already counted in the modified total.
                if (Publicar(hijo, servidor, herramienta.Value) && !anteriores.ContainsKey(herramienta.Key)) {
                    recienllegadas = recienllegadas + 1;
                }
            }

            // The stored catalogue and count are updated only after a successful listing. A failed
            // request above leaves the last good catalogue in place.
            hijo.Catalog = catalogo.ToolsJson ?? "";
            hijo.Tools = Math.Max(catalogo.Count, 0);

            // The client is notified only when something actually changed, so an announced change
            // that alters nothing triggers no list_changed.
            if (recienllegadas == 0 && bajas == 0 && modificadas == 0) {
                return false;
            }
            _opciones.Note("mcp " + hijo.Alias + ": catalog changed, +" + recienllegadas + " -" + bajas + " ~" + modificadas);
            await servidor.NotifyToolsChanged();
            return true;
            } catch (Exception Error) {
                _opciones.Note("mcp " + hijo.Alias + ": resync failed: " + Error.Message);
                return false;
            } finally {
                hijo.LeaveSync();
            }
        }

        private static Dictionary<string, McpTool> PublicadasDe(McpChild hijo, McpServer servidor) {
            Dictionary<string, McpTool> vivas = new Dictionary<string, McpTool>(StringComparer.Ordinal);
            if (hijo == null || servidor == null) {
                return vivas;
            }
            // The "__" separator matches the one used for the too-long message in PorQue. Tools of
            // other aliases are excluded by this prefix.
            string prefijo = hijo.Alias + "__";
            foreach (McpTool tool in servidor.Tools()) {
                if (tool == null || tool.Name == null) {
                    continue;
                }
                if (!tool.Name.StartsWith(prefijo, StringComparison.Ordinal)) {
                    continue;
                }
                // An empty remote part cannot be mapped back to a child tool, so that entry is
                // left out of the comparison.
                string remoto = McpChildToolName.ToolOf(tool.Name);
                if (remoto.Length > 0) {
                    vivas[remoto] = tool;
                }
            }
            return vivas;
        }

        private bool Retirar(McpChild hijo, McpServer servidor, string nombreRemoto) {
            string publicado = McpChildToolName.Compose(hijo.Alias, nombreRemoto, _opciones.MaxToolNameLength);
            if (publicado.Length == 0) {
                return false;
            }
            if (servidor.FindTool(publicado) == null) {
                return false;
            }
            servidor.RemoveTool(publicado);
            // The count is floored at 0, so a withdrawal that was never counted cannot make it
            // negative.
            hijo.Published = Math.Max(hijo.Published - 1, 0);
            return true;
        }

        private static Dictionary<string, JsonNode> PorNombre(JsonArray tools) {
            Dictionary<string, JsonNode> indice = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
            if (tools == null) {
                return indice;
            }
            foreach (JsonNode herramienta in tools) {
                string nombre = McpChildBridge.Text(herramienta, "name");
                // Entries without a usable name are dropped, so they are neither published nor
                // withdrawn by a resync.
                if (string.IsNullOrWhiteSpace(nombre)) {
                    continue;
                }
                // On duplicate names in one catalogue, the first entry wins. This matches the rule
                // in Publicar that an existing tool is never overwritten.
                if (!indice.ContainsKey(nombre)) {
                    indice[nombre] = herramienta;
                }
            }
            return indice;
        }

        private static string Motivo(McpToolList catalogo) {
            if (catalogo == null) {
                return "no answer";
            }
            if (string.IsNullOrWhiteSpace(catalogo.Reason)) {
                return "no reason given";
            }
            return catalogo.Reason;
        }

        private McpChildren _hijos;
        private McpChildOptions _opciones;

        private static string PorQue(string motivo, string alias, string tool, int tope) {
            if (motivo == "name_too_long") {
                return "'" + alias + "__" + tool + "' is longer than " + tope + " characters. It is not truncated: rename it in the server";
            }
            return "'" + tool + "' is not a valid tool name (" + motivo + ")";
        }

        /// <summary>
        /// El reenvío que registra cada tool: llama a la tool en
        /// <paramref name="hijo"/> y, si el hijo se cayó, lo relanza y repite la
        /// llamada una vez.
        /// </summary>
        internal async Task<JsonNode> ForwardAsync(McpChild hijo, string tool, JsonNode args, CancellationToken ct, McpServer servidor) {
            // Missing arguments are sent as an empty object, never as JSON null.
            string cuerpo = "{}";
            if (args != null) {
                cuerpo = args.ToJsonString();
            }
            McpToolCall llamada = null;
            // A child known to be dead skips the first call and goes straight to relaunching with
            // a null call. Caido then reports "no answer".
            if (hijo.IsAlive) {
                llamada = await LlamarAsync(hijo, tool, cuerpo);
                if (llamada != null && llamada.Ok) {
                    return Respuesta(llamada, false);
                }
                if (!EsCaida(hijo, llamada)) {
                    // The child is alive and gave its verdict, so the error is returned as it is,
                    // with no relaunch and no retry.
                    return SinCaida(hijo, tool, llamada, false);
                }
            }
            return await TrasLaCaidaAsync(hijo, tool, cuerpo, llamada, servidor);
        }

        private async Task<JsonNode> TrasLaCaidaAsync(McpChild hijo, string tool, string cuerpo, McpToolCall llamada, McpServer servidor) {
            // The count is read before waiting for the turn. If it differs once the turn is held,
            // a concurrent call already ran Replace, which increments Relaunches, so this call
            // reuses that process instead of launching another.
            int antes = hijo.Relaunches;
            await hijo.WaitTurnAsync();
            try {
                if (hijo.Relaunches != antes) {
                    // Otra llamada a la vez ya lo relanzó: se le llama sin
                    // levantar una copia más del mismo programa.
                } else {
                    int faltan = hijo.SecondsUntilRelaunch();
                    // Only the child that was relaunched recently and fell again lands here. The
                    // client is told how many seconds remain.
                    if (faltan > 0) {
                        // El hijo ya se relanzó hace poco y se ha vuelto a caer:
                        // no se levanta otro, para no entrar en bucle.
                        return Caido(hijo, tool, llamada, "too_soon", faltan, null);
                    }
                    // The attempt is stamped before the relaunch runs, so a relaunch that fails
                    // still starts the interval. A child that cannot start is therefore tried at
                    // most once per RelaunchIntervalSeconds.
                    hijo.MarkAttempt();
                    string motivo = await _hijos.RelaunchAsync(hijo);
                    if (motivo != null) {
                        return Caido(hijo, tool, llamada, "failed", 0, motivo);
                    }
                    // El relanzado puede traer un catálogo distinto del publicado:
                    // se actualiza antes de reenviar para que el cliente no siga
                    // llamando a un catálogo viejo.
                    await ResyncAsync(hijo, servidor);
                }
            } finally {
                hijo.ReleaseTurn();
            }

            // The second call is made after the turn is released, so concurrent calls to the same
            // child can run in parallel again. It happens exactly once, with no further relaunch
            // whatever the outcome.
            McpToolCall segunda = await LlamarAsync(hijo, tool, cuerpo);
            if (segunda != null && segunda.Ok) {
                return Respuesta(segunda, true);
            }
            if (!EsCaida(hijo, segunda)) {
                return SinCaida(hijo, tool, segunda, true);
            }
            // A second failure that looks like a crash is reported as "failed" without trying
            // again. Only one relaunch is spent per call.
            return Caido(hijo, tool, segunda, "failed", 0, null);
        }

        /// <summary>
        /// Llama a la tool en el hijo fuera del hilo actual y, si falla, apunta
        /// el motivo en <see cref="McpChild.LastError"/>.
        /// </summary>
        private async Task<McpToolCall> LlamarAsync(McpChild hijo, string tool, string cuerpo) {
            McpSession sesion = hijo.Session;
            int plazo = _opciones.CallTimeoutMs;
            McpToolCall llamada = await Task.Run(() =>
                McpTools.Call(sesion, tool, cuerpo, plazo));
            if (llamada == null || !llamada.Ok) {
                // LastError records every failed call, including rejections, not only crashes.
                hijo.LastError = Detalle(llamada);
            }
            return llamada;
        }

        private static JsonNode Respuesta(McpToolCall llamada, bool relanzado) {
            JsonObject resultado = new JsonObject();
            // El content del hijo tal cual, en su forma normal (un array de
            // bloques con type/text/mimeType/...): el puente solo lo transporta.
            resultado["content"] = McpChildBridge.Content(llamada.ContentJson);
            // isError passes through the child's own flag. A tool-level error is still a
            // successful forward.
            resultado["isError"] = JsonValue.Create(llamada.IsError);
            if (relanzado) {
                resultado["relaunched"] = JsonValue.Create(true);
                resultado["note"] = JsonValue.Create("That MCP server had fallen and was relaunched before this call: it is a NEW process, so anything it was holding -- sessions, connections, caches -- is gone. If this tool needed state from an earlier call, set it up again.");
            }
            return resultado;
        }

        /// <summary>
        /// ¿La llamada falló porque el hijo se cayó o porque rechazó lo nuestro?
        ///
        /// Un rechazo no es una caída: el hijo sigue vivo y ya dio su veredicto, y
        /// relanzarlo para repetir los mismos argumentos no cambia nada. Si el hijo
        /// contestó, esa contestación decide. Si no, -32000 es que no contestó
        /// del todo (caída) y -32001 que no contestó a tiempo.
        /// </summary>
        internal static bool EsCaida(McpChild hijo, McpToolCall llamada) {
            // The checks run in a fixed order. A null call or a dead transport always counts as a
            // crash, even if a reason was recorded. Only after that does the child's own answer
            // decide.
            if (llamada == null || !hijo.IsAlive) {
                return true;
            }
            if (llamada.Ok) {
                return false;
            }
            if (llamada.Reason == "rpc_error") {
                // An error the child actually sent back is its verdict on the call, so it is never
                // a crash, whatever the code.
                if (llamada.Answered) {
                    return false;
                }
                return llamada.RpcCode == McpSession.SIN_RESPUESTA;
            }
            // Any non-RPC failure except a bad tool name is treated as a crash and leads to a
            // relaunch. A bad tool name would fail the same way on a new process.
            return llamada.Reason != "invalid_tool_name";
        }

        /// <summary>
        /// No haberle dado tiempo no es lo mismo que estar caído, y piden dos
        /// consejos opuestos. Esto viene del tope propio, no del hijo.
        /// </summary>
        internal static bool EsPlazoAgotado(McpToolCall llamada) {
            // -32001 without an answer is the bridge's own call timeout. SinCaida turns it into
            // call_timeout rather than a child error, and it is never retried.
            return llamada != null
                && llamada.Reason == "rpc_error"
                && llamada.RpcCode == McpSession.FUERA_DE_PLAZO
                && !llamada.Answered;
        }

        private JsonNode SinCaida(McpChild hijo, string tool, McpToolCall llamada, bool relanzado) {
            JsonObject resultado;
            if (EsPlazoAgotado(llamada)) {
                resultado = SinRespuesta(hijo, tool);
            } else {
                resultado = ErrorDelHijo(hijo, tool, llamada);
            }
            if (relanzado) {
                resultado["relaunched"] = JsonValue.Create(true);
            }
            return McpToolResult.ErrorJson(resultado);
        }

        /// <summary>
        /// Lo que el hijo devolvió rechazando la llamada, con su código y su
        /// texto si es que lo trajo, para que el cliente sepa qué corregir en vez
        /// de leerlo como un servidor caído.
        /// </summary>
        private static JsonObject ErrorDelHijo(McpChild hijo, string tool, McpToolCall llamada) {
            // The child's own message is preferred. Detalle is used only when the child sent no
            // text.
            string aviso = llamada.RpcMessage;
            if (string.IsNullOrWhiteSpace(aviso)) {
                aviso = Detalle(llamada);
            }
            JsonObject resultado = new JsonObject();
            resultado["error"] = JsonValue.Create(llamada.Reason);
            resultado["alias"] = JsonValue.Create(hijo.Alias);
            resultado["tool"] = JsonValue.Create(tool ?? "");
            // The code appears only for RPC errors. Other reasons have no meaningful code.
            if (llamada.Reason == "rpc_error") {
                resultado["code"] = JsonValue.Create(llamada.RpcCode);
            }
            resultado["reason"] = JsonValue.Create(aviso);
            resultado["recovery"] = JsonValue.Create("The MCP server '" + hijo.Alias + "' is running and rejected this call; it was not relaunched and the call was not retried. Read the reason: an unknown tool or invalid arguments are fixed by changing the call, not by repeating it.");
            return resultado;
        }

        private JsonObject SinRespuesta(McpChild hijo, string tool) {
            int plazo = _opciones.CallTimeoutMs;
            // The timeout is rounded up to whole seconds for the message. 240000 ms gives 240 s,
            // and 1500 ms gives 2 s.
            int segundos = (int) Math.Ceiling(plazo / 1000.0);
            string motivo = "the MCP server '" + hijo.Alias + "' is running but did not answer in " + segundos + " s";
            // The timeout is kept as LastError even though the child stays alive and is not
            // relaunched.
            hijo.LastError = motivo;
            JsonObject resultado = new JsonObject();
            resultado["error"] = JsonValue.Create("call_timeout");
            resultado["alias"] = JsonValue.Create(hijo.Alias);
            resultado["tool"] = JsonValue.Create(tool ?? "");
            resultado["timeout_ms"] = JsonValue.Create(plazo);
            resultado["reason"] = JsonValue.Create(motivo);
            resultado["recovery"] = JsonValue.Create("The call was not retried, because it may have done part of its work before the time ran out: check whether it did before calling it again. The server is still running and its other tools answer. If this tool keeps timing out, ask the person at that machine to look at it.");
            return resultado;
        }

        private static string Detalle(McpToolCall llamada) {
            string motivo = "no answer";
            if (llamada != null && !string.IsNullOrWhiteSpace(llamada.Reason)) {
                motivo = llamada.Reason;
            }
            // El texto que el hijo devolvió es la única pista de qué rechazó y
            // cómo se corrige.
            if (llamada != null && !string.IsNullOrEmpty(llamada.RpcMessage)) {
                motivo = motivo + ": " + llamada.RpcMessage;
            }
            return motivo;
        }

        private static JsonNode Caido(McpChild hijo, string tool, McpToolCall llamada, string relanzamiento, int faltan, string motivo) {
            string razon = Detalle(llamada);
            // A reason given by the relaunch overrides the call's own detail, because it explains
            // why the child is still down.
            if (!string.IsNullOrWhiteSpace(motivo)) {
                razon = motivo;
            }
            hijo.LastError = razon;
            JsonObject resultado = new JsonObject();
            resultado["error"] = JsonValue.Create("server_down");
            resultado["alias"] = JsonValue.Create(hijo.Alias);
            resultado["tool"] = JsonValue.Create(tool ?? "");
            resultado["reason"] = JsonValue.Create(razon);
            resultado["relaunch"] = JsonValue.Create(relanzamiento);
            // Only the too_soon case carries retry_in_s. A failed relaunch gives no wait time,
            // since the next call may try again once the interval has passed.
            if (relanzamiento == "too_soon") {
                // Se dice cuánto falta para que el reintento sirva.
                resultado["retry_in_s"] = JsonValue.Create(faltan);
                resultado["recovery"] = JsonValue.Create("the MCP server '" + hijo.Alias + "' has just been relaunched and is down again; it is only relaunched once every " + hijo.RelaunchIntervalSeconds + " s, so try the same call again in " + faltan + " s. If it keeps falling, ask the person at that machine to look at it.");
            } else {
                resultado["recovery"] = JsonValue.Create("the MCP server '" + hijo.Alias + "' is not answering, and relaunching it did not work either; ask the person at that machine to look at it. Its tools stay published, so this call can be tried again later.");
            }
            return McpToolResult.ErrorJson(resultado);
        }
    }
}
