// Part of the stand-in servers (see Program.cs): the state they answer from, kept in the state
// folder so a restart of the stand-in keeps it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

internal sealed class State
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _folder;
    private readonly object _lock = new();
    private readonly RSA _signingKey = RSA.Create(2048);
    private readonly JsonObject _settings;
    private readonly List<JsonObject> _pendingCommands;
    private readonly JsonObject _record;
    private readonly HashSet<string> _tokens;

    public State(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(DownloadsFolder);

        var keyPath = Path.Combine(folder, "signing.key");
        if (!File.Exists(keyPath))
        {
            File.WriteAllText(keyPath, RSA.Create(2048).ExportPkcs8PrivateKeyPem());
        }

        _signingKey.ImportFromPem(File.ReadAllText(keyPath));
        _settings = Load("settings.json", DefaultSettings);
        _pendingCommands = Load("pending.json", () => new JsonArray()).AsArray().Select(node => node!.AsObject()).ToList();
        _record = Load("record.json", () => new JsonObject());
        _tokens = Load("tokens.json", () => new JsonArray()).AsArray().Select(node => node!.GetValue<string>()).ToHashSet();
    }

    public string DownloadsFolder => Path.Combine(_folder, "downloads");

    public string Folder => _folder;

    public string PublicKey => Convert.ToBase64String(_signingKey.ExportSubjectPublicKeyInfo());

    public string Sign(string text) =>
        Convert.ToBase64String(_signingKey.SignData(Encoding.UTF8.GetBytes(text ?? string.Empty), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    private static JsonObject DefaultSettings() => new()
    {
        ["status"] = "Active",
        ["environment"] = "Production",
        ["logVerbosity"] = "Information",
        ["pubNubSubscribeKey"] = null,
        ["pubNubCustomOrigin"] = null,
        ["pubNubPresenceTimeout"] = null,
        ["recurringCommands"] = new JsonArray(),
        ["customerId"] = null,
        ["folderId"] = null,
        ["iotWatchdogEnabled"] = true,
        ["uninstallPreventionEnabled"] = false
    };

    public JsonObject Settings
    {
        get
        {
            lock (_lock)
            {
                return _settings.DeepClone().AsObject();
            }
        }
    }

    /// <summary>
    /// Sets the given top-level settings, leaving the others as they are.
    /// </summary>
    public JsonObject ChangeSettings(JsonObject changes)
    {
        lock (_lock)
        {
            foreach (var (name, value) in changes)
            {
                _settings[name] = value?.DeepClone();
            }

            Save("settings.json", _settings);
            return _settings.DeepClone().AsObject();
        }
    }

    /// <summary>
    /// The settings in the shape of the agent API's settings reply, with a new token, the public
    /// key and signed recurring commands.
    /// </summary>
    public JsonObject SettingsReply(string token)
    {
        var settings = Settings;
        var recurringCommands = new JsonArray();
        foreach (var recurring in settings["recurringCommands"]?.AsArray() ?? [])
        {
            var command = recurring!.DeepClone().AsObject();
            command["commandId"] ??= Guid.NewGuid().ToString();
            command["signature"] ??= Sign((string)command["name"] + (string)command["runArguments"]);
            recurringCommands.Add(command);
        }

        return new JsonObject
        {
            ["status"] = settings["status"]?.DeepClone(),
            ["environment"] = settings["environment"]?.DeepClone(),
            ["logVerbosity"] = settings["logVerbosity"]?.DeepClone(),
            ["token"] = token,
            ["customerId"] = settings["customerId"]?.DeepClone(),
            ["folderId"] = settings["folderId"]?.DeepClone(),
            ["iotWatchdogEnabled"] = settings["iotWatchdogEnabled"]?.DeepClone(),
            ["uninstallPreventionEnabled"] = settings["uninstallPreventionEnabled"]?.DeepClone(),
            ["recurringCommands"] = recurringCommands,
            ["commandsSignatureSettings"] = new JsonObject { ["signaturePublicKey"] = PublicKey },
            ["subscribeSettings"] = new JsonObject
            {
                ["pubNubSubscribeKey"] = settings["pubNubSubscribeKey"]?.DeepClone(),
                ["pubNubCustomOrigin"] = settings["pubNubCustomOrigin"]?.DeepClone(),
                ["pubNubPresenceTimeout"] = settings["pubNubPresenceTimeout"]?.DeepClone()
            }
        };
    }

    public string IssueToken()
    {
        lock (_lock)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _tokens.Add(token);
            Save("tokens.json", new JsonArray(_tokens.Select(t => (JsonNode)t).ToArray()));
            return token;
        }
    }

    public bool IsTokenValid(string token)
    {
        lock (_lock)
        {
            return token is not null && _tokens.Contains(token);
        }
    }

    /// <summary>
    /// A command as the server hands it out: an id when it has none, and the signature of its name
    /// followed by its arguments unless one is given.
    /// </summary>
    public JsonObject SignCommand(JsonObject command)
    {
        command["commandId"] ??= Guid.NewGuid().ToString();
        command["signature"] ??= Sign((string)command["command"] + (string)command["args"]);
        return command;
    }

    public JsonObject QueueCommand(JsonObject command)
    {
        lock (_lock)
        {
            SignCommand(command);
            _pendingCommands.Add(command);
            SavePending();
            return command;
        }
    }

    public JsonArray PendingCommands
    {
        get
        {
            lock (_lock)
            {
                return new JsonArray(_pendingCommands.Select(command => (JsonNode)command.DeepClone()).ToArray());
            }
        }
    }

    public void Acknowledge(IEnumerable<string> commandIds)
    {
        lock (_lock)
        {
            var acknowledged = commandIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            _pendingCommands.RemoveAll(command => acknowledged.Contains((string)command["commandId"]));
            SavePending();
        }
    }

    /// <summary>
    /// Records what the agent sent, by kind (starting, stopping, acknowledge, pong, ...).
    /// </summary>
    public void Record(string kind, JsonNode body)
    {
        lock (_lock)
        {
            var entries = _record[kind]?.AsArray();
            if (entries is null)
            {
                _record[kind] = entries = new JsonArray();
            }

            entries.Add(new JsonObject { ["time"] = DateTimeOffset.UtcNow.ToString("O"), ["body"] = body?.DeepClone() });
            while (entries.Count > 200)
            {
                entries.RemoveAt(0);
            }

            Save("record.json", _record);
        }
    }

    public JsonObject RecordSnapshot
    {
        get
        {
            lock (_lock)
            {
                return _record.DeepClone().AsObject();
            }
        }
    }

    public void ClearRecord()
    {
        lock (_lock)
        {
            _record.Clear();
            Save("record.json", _record);
        }
    }

    private void SavePending() =>
        Save("pending.json", new JsonArray(_pendingCommands.Select(command => (JsonNode)command.DeepClone()).ToArray()));

    private T Load<T>(string file, Func<T> create) where T : JsonNode
    {
        var path = Path.Combine(_folder, file);
        return File.Exists(path) ? (T)JsonNode.Parse(File.ReadAllText(path))! : create();
    }

    private void Save(string file, JsonNode node) =>
        File.WriteAllText(Path.Combine(_folder, file), node.ToJsonString(JsonOptions));
}
