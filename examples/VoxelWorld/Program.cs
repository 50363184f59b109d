// VoxelWorld: a small in-memory world run through the Stratum.Core voxel library, printing what happened.
using System;
using System.Collections.Generic;
using System.Linq;
using Stratum.Core;

// Only non-air blocks are stored; any missing position reads back as Blocks.Air through Get.
var world = new Dictionary<(int x, int y, int z), byte>();
byte Get(int x, int y, int z) => world.TryGetValue((x, y, z), out var b) ? b : Blocks.Air;
// Writing air removes the key, so the dictionary never holds air and the water count below counts
// only stored blocks.
void Set(int x, int y, int z, byte id) { if (id == Blocks.Air) world.Remove((x, y, z)); else world[(x, y, z)] = id; }
string Name(byte id) => Blocks.Get(id).Name;

// A stone floor under everything.
for (int x = -10; x <= 30; x++)
    for (int z = -10; z <= 30; z++) Set(x, 0, z, Blocks.Stone);

// 1. Water: one source spreads over the floor, one level thinner per block.
var water = new Water(Get, Set);
Set(0, 1, 0, Blocks.Water);
// The source block is written before Wake is called at the same position.
water.Wake(0, 1, 0);
int steps = 0;
// The 500-tick cap ends the loop even if Busy never clears, so steps is at most 500.
while (water.Busy && steps < 500) { water.Tick(0.25f); steps++; }
// Cells from x = 0 to 9 that are not water print as "-".
var row = Enumerable.Range(0, 10).Select(x => Blocks.IsWater(Get(x, 1, 0)) ? Blocks.Get(Get(x, 1, 0)).Level.ToString() : "-");
Console.WriteLine($"Water settled after {steps} steps; levels along +x from the source: {string.Join(" ", row)}");
Console.WriteLine($"  {world.Values.Count(Blocks.IsWater)} water cells in all");

// 2. Signal: a lever, three wires and a lamp.
var signal = new Signal(Get, Set);
for (int x = 21; x <= 23; x++) Set(x, 1, 20, Blocks.SparkWire);
Set(24, 1, 20, Blocks.SparkLamp);
foreach (bool on in new[] { true, false })
{
    // Off writes Blocks.Lever and on writes the id one past it.
    Set(20, 1, 20, (byte)(Blocks.Lever + (on ? 1 : 0)));
    signal.Wake(20, 1, 20);
    signal.Tick(0.05f, null);
    // A wire whose id is still Blocks.SparkWire is reported dark; any other id counts as lit.
    string wires = string.Join(", ", Enumerable.Range(21, 3).Select(x => Get(x, 1, 20) == Blocks.SparkWire ? "dark" : "lit"));
    Console.WriteLine($"Lever {(on ? "on " : "off")}: wires {wires}; lamp gives light {Blocks.Get(Get(24, 1, 20)).Emit} ({Name(Get(24, 1, 20))})");
}

// 3. Crafting: two logs into planks, sticks and a wooden pickaxe.
var inv = new Inventory();
inv.Add("oak_log", 2);
foreach (var output in new[] { "oak_planks", "oak_planks", "stick", "wood_pickaxe" })
{
    // Enumerable.First throws if no recipe has this output; oak_planks appears twice, so that
    // recipe runs twice.
    var recipe = Items.Recipes.First(r => r.Out == output);
    string needs = string.Join(" + ", recipe.In.Select(i => $"{i.count} {Items.DisplayName(i.item)}"));
    // A failed craft is printed and the loop goes on.
    bool made = inv.Craft(recipe);
    Console.WriteLine($"Craft {recipe.Count} {Items.Get(output).Name} from {needs}: {(made ? "done" : "failed")}");
}
var held = inv.Slots.Where(s => !s.Empty).Select(s => $"{s.Count} {Items.Get(s.Item).Name}");
Console.WriteLine($"  inventory now: {string.Join(", ", held)}");
var pick = Items.Get("wood_pickaxe");
Console.WriteLine($"  stone takes {Mining.Time(Blocks.Get(Blocks.Stone), pick, false):0.###} s with it and drops {Mining.Drop(Blocks.Get(Blocks.Stone)).Key}");

// 4. Network: the chunk holding the water goes out as a packet and is read back on the other side.
var chunk = new Chunk(0, 0);
// Only x and z are bounded to the chunk; y is copied as it stands.
foreach (var ((x, y, z), id) in world)
    if (x >= 0 && x < Chunk.Size && z >= 0 && z < Chunk.Size) chunk.Set(x, y, z, id);
// The frame carries X, Z, then the compressed blocks, which is the order the reader takes them
// back.
byte[] frame = new Packet(Net.Msg.Chunk).I32(chunk.X).I32(chunk.Z).Blob(Net.Compress(chunk.Blocks)).Bytes();
var framer = new Framer();
var frames = new List<byte[]>();
// For an odd length the second part gets the extra byte: 101 bytes feed as 50, then 51.
int half = frame.Length / 2;
framer.Feed(frame[..half], half, frames);
int afterFirst = frames.Count;
framer.Feed(frame[half..], frame.Length - half, frames);
var reader = new Reader(frames[0]);
// Arguments are evaluated left to right, so the first I32 read is X and the second is Z.
var arrived = new Chunk(reader.I32(), reader.I32());
Net.Decompress(reader.Blob(), arrived.Blocks);
arrived.RecalcMaxY();
Console.WriteLine($"Chunk ({arrived.X},{arrived.Z}) sent as a {reader.Type} frame of {frame.Length} bytes in two reads " +
                  $"(frames complete: {afterFirst} after the first, {frames.Count} after the second)");
// SequenceEqual compares the two block arrays element by element.
Console.WriteLine($"  blocks identical: {arrived.Blocks.SequenceEqual(chunk.Blocks)}; water cells: {arrived.Blocks.Count(Blocks.IsWater)}; " +
                  $"top block at y={arrived.MaxY}");
