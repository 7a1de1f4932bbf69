// Plays the game and the mod loader: a small scene, the mod found by its [MelonInfo], then a frame loop
// that prints the visible renderers whenever they change, until Ctrl+C.
using System.Reflection;
using MelonLoader;
using UnityEngine;

// Ten units back on z, so objects at z 0 reach WorldToScreenPoint at depth 10, with x and y mapped
// around the centre of the screen.
var camera = new GameObject("Main Camera");
camera.AddComponent<Camera>();
camera.transform.position = new Vector3(0, 0, -10);

// Kept so the frame loop can move it; every other object stays still.
var ownPlayer = Make("entity_character_100000001", null, new Vector3(-5, 2, 0));
Body(ownPlayer);
Body(Make("entity_character_100000002", null, new Vector3(5, 2, 0)));
// Ids ending in 1 stand at x -1, the others at x 1.
Fighter("200000001", new Color(0.1f, 0.3f, 0.9f));
Fighter("200000002", new Color(0.9f, 0.2f, 0.1f));
// Three grey tiles at x -2, 0 and 2.
for (int x = -2; x <= 2; x += 2)
    Render(Make("ZoneTile", null, new Vector3(x, -1, 0)), new Color(0.5f, 0.5f, 0.5f));
Render(Make("map_piece_near", null, new Vector3(3.2f, -1, 0)), new Color(0.2f, 0.6f, 0.2f));
Render(Make("map_piece_far", null, new Vector3(30, 20, 0)), new Color(0.2f, 0.6f, 0.2f));

// The mod is found by assembly name and its [MelonInfo]; without that attribute info is null and
// info.Name throws.
var info = Assembly.Load("BotHelper").GetCustomAttribute<MelonInfoAttribute>()!;
Console.WriteLine($"Loading {info.Name} {info.Version}");
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
mod.OnInitializeMelon();

bool stop = false;
// Cancelling the event keeps the process alive, so Ctrl+C only ends the loop and
// OnDeinitializeMelon still runs.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
string shown = "";
while (!stop)
{
    // Advanced before OnUpdate, which does its scene work only on frames divisible by 10.
    Time.frameCount++;
    mod.OnUpdate();
    mod.OnGUI();
    // The own player walks in a circle
    float angle = Time.frameCount * 0.03f;
    // At 0.03 radians a frame, one circle of radius 2 around (-5, 2) takes about 209 frames.
    ownPlayer.transform.position = new Vector3(-5 + 2 * MathF.Cos(angle), 2 + 2 * MathF.Sin(angle), 0);

    // FindObjectsOfTypeAll also returns renderers on inactive objects, hence the filter; a child
    // shows as parent/child, e.g. entity_character_100000001/body.
    var visible = Resources.FindObjectsOfTypeAll<Renderer>()
        .Where(r => r.enabled && r.gameObject.activeInHierarchy)
        .Select(r => r.transform.parent == null ? r.name : r.transform.parent.name + "/" + r.name);
    string now = string.Join(", ", visible);
    // Printed only when the list changes, so steady frames print nothing.
    if (now != shown) Console.WriteLine($"Visible renderers: {now}");
    shown = now;
    Thread.Sleep(16);
}
mod.OnDeinitializeMelon();

static GameObject Make(string name, GameObject? parent, Vector3 position)
{
    var go = new GameObject(name);
    if (parent != null) go.transform.parent = parent.transform;
    go.transform.position = position;
    return go;
}

static void Render(GameObject go, Color color)
{
    go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = go.name + "_mat", color = color };
}

static void Body(GameObject character)
{
    // Placed at the character's own position, so its local offset is zero and it follows when the
    // character moves.
    var body = Make("body", character, character.transform.position);
    Render(body, new Color(0.8f, 0.7f, 0.6f));
    body.AddComponent<Collider>();
}

static void Fighter(string id, Color team)
{
    var fighter = Make("entity_character_" + id, null, new Vector3(id.EndsWith('1') ? -1 : 1, 0, 0));
    Body(fighter);
    // The team colour sits on the public color field of a component on the Moquette(Clone) child.
    Make("Moquette(Clone)", fighter, fighter.transform.position).AddComponent<FighterEntity>().color = team;
    Render(Make("entity_floor_" + id, fighter, fighter.transform.position), team);
}

// The game's component on Moquette(Clone), holding the team colour
class FighterEntity : MonoBehaviour
{
    public Color color;
}
