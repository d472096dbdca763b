// Does Dynamo's part for the DalleNex nodes: takes their inputs from the command line, calls them and prints what they return.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using DalleNex;

// Writes each point as "(X, Y, Z)", with a space between points; used for origins, polycurves and
// parts.
static string Points(IEnumerable<Point> points) => string.Join(" ", points.Select(p => $"({p.X}, {p.Y}, {p.Z})"));

try {
    // Property-line arguments are the flag, output path and unit word, then the origin x and y and
    // the vertex x y pairs.
    if (args.Length > 5 && args[0] == "--property-line") {
        // numbers[0] and numbers[1] are the origin; "0 0 50 0 50 50" after them gives vertices
        // (0,0), (50,0) and (50,50) at z 0.
        var numbers = args.Skip(3).Select(double.Parse).ToArray();
        var vertices = numbers.Skip(2).Chunk(2).Select(xy => Point.ByCoordinates(xy[0], xy[1], 0));
        // Any word other than "metric" selects imperial.
        var system = args[2] == "metric" ? MeasurementSystem.Metric() : MeasurementSystem.Imperial();
        PropertyLine.ToRsdFile(Polygon.ByPoints(vertices), Point.ByCoordinates(numbers[0], numbers[1], 0), system, args[1]);
        Console.WriteLine($"wrote {args[1]}");
        return 0;
    }
    // Any other form takes exactly one argument, the .rsd file, and exits with 2 on misuse.
    if (args.Length != 1) {
        Console.WriteLine("usage: example FILE.rsd | example --property-line OUT.rsd imperial|metric ORIGIN_X ORIGIN_Y X1 Y1 X2 Y2 X3 Y3 ...");
        return 2;
    }
    var schemes = Scheme.ByRsdFile(args[0]);
    for (int s = 0; s != schemes.Count; ++s) {
        Console.WriteLine($"scheme {s}");
        foreach (var building in schemes[s].Buildings()) {
            var measurement = building.Measurement();
            Console.WriteLine($"  building: {measurement.Name()} ({measurement.Units()}), origin {Points(new[] { building.Origin() })}, floor height {building.FloorHeight()}");
            Console.WriteLine($"    levels: {string.Join(", ", building.Levels())}");

            // The two lists run in parallel, so curves[i] and types[i] describe the same element.
            var result = building.Polycurves();
            var curves = (List<PolyCurve>) result["polycurves"];
            var types = (List<int>) result["types"];
            for (int i = 0; i != curves.Count; ++i) {
                Console.WriteLine($"    {Building.ElementTypeName((uint) types[i])}, {(curves[i].IsClosed ? "closed" : "open")}: {Points(curves[i].Points)}");
            }

            var parts = Parts.ByBuilding(building);
            // Each label is paired with a deferred call, so every list is built only when it is
            // printed; the overloads with a flag need lambdas.
            var lists = new (string, Func<List<PolyCurve>>)[] {
                ("ExternalPlates(true)", () => parts.ExternalPlates(true)), ("ExternalPlates(false)", () => parts.ExternalPlates(false)),
                ("InternalPlates(true)", () => parts.InternalPlates(true)), ("InternalPlates(false)", () => parts.InternalPlates(false)),
                ("GaragePlates", parts.GaragePlates), ("StairWalls", parts.StairWalls), ("LiftWalls", parts.LiftWalls),
                ("GarageLinerWalls", parts.GarageLinerWalls), ("FacadeWalls", parts.FacadeWalls), ("FireWalls", parts.FireWalls),
                ("AmenityWalls", parts.AmenityWalls), ("CommonWalls", parts.CommonWalls), ("UnitWalls", parts.UnitWalls),
                ("BalconyWalls", parts.BalconyWalls),
            };
            foreach (var (name, list) in lists) {
                Console.WriteLine($"    parts {name}:");
                foreach (var curve in list()) {
                    Console.WriteLine($"      {Points(curve.Points)}");
                }
            }
        }
    }
    return 0;
}
catch (Exception e) {
    Console.WriteLine(e.Message);
    return 1;
}
