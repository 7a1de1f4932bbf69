/*
 * Drives BotHelper the way the loader and the game would. The constructor starts the mod and waits
 * for the port in the discovery file, Frame advances Time.frameCount and calls OnUpdate and OnGUI,
 * and Get keeps playing frames until the HTTP answer arrives, because scene requests are answered
 * only from OnUpdate. Builders put characters, fighters and map pieces into the stub scene, and
 * the tests read back renderer and collider states, HTTP bodies and the sniffer file. Dispose
 * stops the mod and destroys every GameObject, so each test starts from an empty scene.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DofusModFix;
using UnityEngine;
using Xunit;

// The mod and the scene are process-wide: each test starts the mod as the loader does, plays frames, then clears the scene.
public sealed class BotHelperTests : IDisposable
{
    /// <summary>
    /// The port file that Start waits for, named after this process.
    /// </summary>
    private static readonly string _discoveryPath = Path.Combine(Path.GetTempPath(), $"easydof_mod_port_{Environment.ProcessId}.txt");
    /// <summary>
    /// Blue's strongest channel is b and red's is r, both 0.9, which the snapshot test checks
    /// through fb and fr.
    /// </summary>
    private static readonly Color _blue = new(0.1f, 0.2f, 0.9f), _red = new(0.9f, 0.2f, 0.1f);
    private readonly BotHelper _mod = new();
    private readonly HttpClient _http = new();
    private int _port;

    public BotHelperTests() => _port = Start();

    public void Dispose()
    {
        Stop();
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>()) UnityEngine.Object.Destroy(go);
    }

    [Fact]
    public void ControlServer_Answers404_TakesTheNextFreePort_AndRemovesTheDiscoveryFile()
    {
        // The port the server took must lie in 7878 to 7887.
        Assert.InRange(_port, 7878, 7887);
        // Unknown paths get 404 straight away, with no frame needed.
        Assert.Equal((HttpStatusCode.NotFound, "Not found"), Get("/nothing"));
        Stop();
        Assert.False(File.Exists(_discoveryPath));

        // Holding the port on loopback makes the next Start take the port after it.
        var taken = new TcpListener(IPAddress.Loopback, _port);
        taken.Start();
        try { Assert.Equal(_port + 1, Start()); }
        finally { taken.Stop(); }
    }

    [Fact]
    public void HidePlayers_HidesOthersOnceTheOwnCharacterMoves_AndRestoresWhenOff()
    {
        var own = Character("100000001");
        var other = Character("100000002");
        // GetComponentsInChildren with true also returns the inactive shadow, but index 0 is the
        // body's renderer, added first.
        var portrait = Character("100000003_for_ui").GetComponentsInChildren<Renderer>(true)[0];
        portrait.enabled = false;
        Assert.Equal("OK", Get("/hideplayers?enabled=true").body);

        // With no character moving, 200 frames hide nothing.
        Frames(200);
        Assert.All(Parts(own).Concat(Parts(other)), Assert.True);

        // 400 frames at 0.05 units each move the own character 20 units; the mod looks only on
        // every tenth frame.
        for (int i = 0; i < 400; i++)
        {
            own.transform.position = new Vector3(i * 0.05f, 0, 0);
            Frame();
        }
        Assert.All(Parts(own), Assert.True);
        // Parts counts the renderers and colliders of inactive children too, so even the other
        // character's inactive shadow must be switched off.
        Assert.All(Parts(other), Assert.False);

        Assert.Equal("OK", Get("/hideplayers?enabled=false").body);
        // The OK is sent only after the restore has run, so the parts can be checked right away.
        Assert.All(Parts(own).Concat(Parts(other)), Assert.True);
        // A part that was off before hiding stays off after the restore.
        Assert.False(portrait.enabled);
    }

    [Fact]
    public void TacticalMode_DarkensAllButFighters_RevealsAroundTheCells_AndRestores()
    {
        Piece("ZoneTile", 0);
        Piece("ZoneTile", 2);
        // The pieces at 3.2 and 3.5 bracket the edge of the revealed area: 3.2 is expected inside,
        // 3.5 outside.
        var near = Piece("map_piece", 3.2f);
        var past = Piece("map_piece", 3.5f);
        var far = Piece("map_piece", 50);
        // Disabled before tactical mode, so it must still be disabled after the restore.
        var unlit = Piece("map_piece", 1);
        unlit.GetComponent<Renderer>().enabled = false;
        var fighters = new[] { Fighter("200000001", -1, _blue), Fighter("200000002", 1, _red) };
        Assert.Equal("OK", Get("/tacticalmode?enabled=true").body);

        Frames(20);
        Assert.All(fighters, f => Assert.True(Shown(f)));
        Assert.True(Shown(near));
        Assert.False(Shown(past));
        Assert.False(Shown(far));

        // With no fighters left, every piece is shown again; a new fighter then darkens the map
        // once more.
        foreach (var f in fighters) UnityEngine.Object.Destroy(f);
        Frames(20);
        Assert.True(Shown(past) && Shown(far));

        Fighter("200000003", 1, _red);
        Frames(20);
        Assert.False(Shown(far));
        Assert.Equal("OK", Get("/tacticalmode?enabled=false").body);
        Assert.True(Shown(past) && Shown(far));
        Assert.False(Shown(unlit));
    }

    [Fact]
    public void CombatAndTeam_FollowTheFightObjectsAndTheMoquetteColour()
    {
        Assert.Equal("false", Get("/combat").body);
        var timeline = new GameObject("TimelineFighterUI(Clone)");
        // An inactive timeline object does not count as combat; once active, it does.
        timeline.SetActive(false);
        Assert.Equal("false", Get("/combat").body);
        timeline.SetActive(true);
        Assert.Equal("true", Get("/combat").body);

        // Three colour holders: a private field on a base type set through Paint, a teamColor
        // property, and no colour member at all, which gives "unknown"; an id with no character
        // gives 404.
        Moquette(Fighter("200000001", -1, _blue)).AddComponent<AllyEntity>().Paint(_blue);
        Moquette(Fighter("200000002", 1, _red)).AddComponent<EnemyEntity>().teamColor = _red;
        Moquette(Fighter("200000003", 3, _red)).AddComponent<PlainEntity>();
        Assert.Equal("ally", Get("/team?id=200000001").body);
        Assert.Equal("enemy", Get("/team?id=200000002").body);
        Assert.Equal("unknown", Get("/team?id=200000003").body);
        Assert.Equal((HttpStatusCode.NotFound, "Not found"), Get("/team?id=123"));
    }

    [Fact]
    public void Sniffer_AppendsOneJsonLinePerSnapshot_OnlyWhileOn()
    {
        // Camera ten units back, so fighter 1 at x -1 lands at (852, 540) on screen, as checked
        // below.
        new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0, 0, -10);
        Fighter("200000001", -1, _blue);
        Fighter("200000002", 1, _red);
        var tile = Piece("ZoneTile", 0).GetComponent<Renderer>().sharedMaterial;
        // An emission colour, a float and a keyword on the tile's material, all expected in the
        // snapshot's p entry.
        tile.SetColor("_EmissionColor", _red);
        tile.SetFloat("_Alpha", 0.5f);
        tile.shaderKeywords = new[] { "HIGHLIGHT_ON" };

        var (status, path) = Get("/sniffer?enabled=true");
        Assert.Equal(HttpStatusCode.OK, status);
        // Counted first because the file is appended to, not rewritten.
        int before = File.ReadAllLines(path).Length;
        // The snapshot must leave every renderer's material as it was.
        var materials = Resources.FindObjectsOfTypeAll<Renderer>().Select(r => r.sharedMaterial).ToList();
        Get("/snapshot?myturn=true&slot=2");
        Assert.Equal(materials, Resources.FindObjectsOfTypeAll<Renderer>().Select(r => r.sharedMaterial));
        var lines = File.ReadAllLines(path);
        Assert.Equal(before + 1, lines.Length);

        var snapshot = JsonDocument.Parse(lines[^1]).RootElement;
        Assert.True(snapshot.GetProperty("myturn").GetBoolean());
        Assert.Equal(2, snapshot.GetProperty("slot").GetInt32());
        var fighters = snapshot.GetProperty("fighters").EnumerateArray().ToList();
        Assert.Equal(new[] { 0.9, 0.9 }, fighters.Select(f => Math.Max(f.GetProperty("fb").GetDouble(), f.GetProperty("fr").GetDouble())));
        Assert.Equal((852, 540), (fighters[0].GetProperty("sx").GetInt32(), fighters[0].GetProperty("sy").GetInt32()));
        var rend = snapshot.GetProperty("tiles").EnumerateArray().Single(t => t.GetProperty("n").GetString() == "ZoneTile").GetProperty("rend")[0];
        Assert.Equal(("ZoneTile_mat", "Standard"), (rend.GetProperty("mat").GetString(), rend.GetProperty("sh").GetString()));
        var props = rend.GetProperty("p");
        Assert.Equal(0.9, props.GetProperty("_EmissionColor")[0].GetDouble());
        Assert.Equal(0.5, props.GetProperty("_Alpha").GetDouble());
        Assert.Equal("HIGHLIGHT_ON", props.GetProperty("_kw")[0].GetString());

        // Once disabled, a snapshot writes no line.
        Assert.Equal("OK", Get("/sniffer?enabled=false").body);
        Get("/snapshot?myturn=false&slot=1");
        Assert.Equal(lines.Length, File.ReadAllLines(path).Length);
        File.Delete(path);
    }

    private int Start()
    {
        _mod.OnInitializeMelon();
        var clock = Stopwatch.StartNew();
        // An empty file counts as not yet written; the wait gives up after 10 seconds.
        while (!File.Exists(_discoveryPath) || File.ReadAllText(_discoveryPath) == "")
        {
            Assert.True(clock.Elapsed.TotalSeconds < 10, "no port discovery file");
            Thread.Sleep(10);
        }
        // Also stores the port, so Get targets the new server.
        return _port = int.Parse(File.ReadAllText(_discoveryPath));
    }

    private void Stop()
    {
        _mod.OnDeinitializeMelon();
        Thread.Sleep(100); // lets the server thread see the stop before a test starts it again
    }

    private void Frame()
    {
        // Advanced before OnUpdate, as in the game's loop.
        Time.frameCount++;
        _mod.OnUpdate();
        _mod.OnGUI();
    }

    private void Frames(int count)
    {
        for (int i = 0; i < count; i++) Frame();
    }

    // The game keeps playing frames while a request waits for the main thread
    private (HttpStatusCode status, string body) Get(string path)
    {
        var request = _http.GetAsync($"http://localhost:{_port}{path}");
        // Queued scene work runs only in OnUpdate, so without frames here a request such as
        // /combat would get no answer.
        while (!request.IsCompleted) { Frame(); Thread.Sleep(1); }
        return (request.Result.StatusCode, request.Result.Content.ReadAsStringAsync().Result);
    }

    private static GameObject Make(string name, GameObject? parent, float x)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.parent = parent.transform;
        go.transform.position = new Vector3(x, 0, 0);
        return go;
    }

    private static GameObject Piece(string name, float x, Color color = default, GameObject? parent = null)
    {
        var go = Make(name, parent, x);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name + "_mat", color = color };
        return go;
    }

    private static GameObject Character(string id)
    {
        // Ids ending in 1 stand at x -4, the others at x 4.
        var character = Make("entity_character_" + id, null, id.EndsWith('1') ? -4 : 4);
        var body = Piece("body", character.transform.position.x, parent: character);
        body.AddComponent<Collider>();
        body.AddComponent<Collider2D>();
        // The shadow is inactive, so only searches that include inactive objects find it.
        Piece("shadow", character.transform.position.x, parent: character).SetActive(false);
        return character;
    }

    private static GameObject Fighter(string id, float x, Color floor)
    {
        var fighter = Character(id);
        // Children keep their local offset, so the body and the shadow move with the fighter.
        fighter.transform.position = new Vector3(x, 0, 0);
        // Left without components, so each test adds the colour holder it needs.
        Make("Moquette(Clone)", fighter, x);
        Piece("entity_floor_" + id, x, floor, fighter);
        return fighter;
    }

    private static GameObject Moquette(GameObject fighter) => fighter.transform.Find("Moquette(Clone)").gameObject;

    /// <summary>
    /// Includes inactive children.
    /// </summary>
    private static IEnumerable<bool> Parts(GameObject go) =>
        go.GetComponentsInChildren<Renderer>(true).Select(r => r.enabled)
            .Concat(go.GetComponentsInChildren<Collider>(true).Select(c => c.enabled))
            .Concat(go.GetComponentsInChildren<Collider2D>(true).Select(c => c.enabled));

    /// <summary>
    /// True only when every renderer in the subtree, inactive ones included, is enabled, and also
    /// true when there is no renderer.
    /// </summary>
    private static bool Shown(GameObject go) => go.GetComponentsInChildren<Renderer>(true).All(r => r.enabled);
}

// The game's components on Moquette(Clone): the colour in a private field of a base type, in a property, or none
public class FighterBase : MonoBehaviour
{
    private Color color;
    public void Paint(Color c) => color = c;
}

public class AllyEntity : FighterBase { }

public class EnemyEntity : MonoBehaviour
{
    public Color teamColor { get; set; }
}

public class PlainEntity : MonoBehaviour
{
    public int cellId;
}
