/*
 * Exercises the DalleNex nodes against the small site text in Site, which each test writes to a
 * fresh temporary file and loads through Scheme.ByRsdFile, Building.ByRsdFile or Parts.ByBuilding.
 * The assertions pin down how rows of that text become levels, closed plates and open wall
 * segments at each level's height. Other tests check the unit names, the element type labels, the
 * shared load error for bad or missing files and a property line that is written and then read
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.DesignScript.Geometry;
using Xunit;

namespace DalleNex.Tests
{
    public class NodeTests
    {
        // Two schemes; the first building has every element type, a garage plan at level -1 and a plan for levels 0 to 2.
        const string Site = @"rsd 1 100.5 -20.25
boundary 3 0 0 50 0 50 50
scheme 2
building 3.5 10
4 -1 1 4  0 0 10 0 10 10 0 10
0 0 3 3  0 0 5 0 5 5
1 0 3 3  1 1 6 1 6 6
2 0 3 3  2 2 7 2 7 7
3 0 3 3  3 3 8 3 8 8
5 -1 1 4  0 0 1 0 2 0 2 1
13 0 3 2  0 5 5 5
14 1 1 3  0 0 1 1 2 1
15 0 1 2  0 0 9 9
16 0 1 3  1 1 2 1 2 2
building 3 1
0 0 1 3  0 0 1 0 1 1
scheme 0
";

        static string Write(string text)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The Z of each curve's first point, which the tests read as the height of the level the
        /// curve stands at.
        /// </summary>
        static double[] Zs(List<PolyCurve> curves) => curves.Select(c => c.Points[0].Z).ToArray();

        [Fact]
        public void MeasurementSystemsNameTheirUnits()
        {
            Assert.Equal(("Imperial", "Feet"), (MeasurementSystem.Imperial().Name(), MeasurementSystem.Imperial().Units()));
            Assert.Equal(("Metric", "Meters"), (MeasurementSystem.Metric().Name(), MeasurementSystem.Metric().Units()));
        }

        [Fact]
        public void BuildingReadsTheFirstBuildingOfTheFile()
        {
            var building = Building.ByRsdFile(Write(Site));
            var origin = building.Origin();

            Assert.Equal(3.5f, building.FloorHeight());
            Assert.Equal((100.5, -20.25, 0.0), (origin.X, origin.Y, origin.Z));
            Assert.Equal("Metric", building.Measurement().Name());
            // Levels are level number times floor height, for levels -1 through 2.
            Assert.Equal(new[] { -3.5f, 0f, 3.5f, 7f }, building.Levels());
        }

        [Fact]
        public void PolycurvesGiveEachExposedElementAtEachOfItsLevels()
        {
            var result = Building.ByRsdFile(Write(Site)).Polycurves();
            var curves = (List<PolyCurve>) result["polycurves"];
            var types = (List<int>) result["types"];

            // Twenty entries: types 0 to 3 and 13 once per level, 14 and 15 once each, and 5 twice
            // because its four points split into two segments. Type 16 gives nothing.
            Assert.Equal(new[] { 4, 0, 0, 0, 1, 1, 1, 2, 2, 2, 3, 3, 3, 5, 5, 13, 13, 13, 14, 15 }, types);
            Assert.Equal(new[] { -3.5, 0, 3.5, 7 }, Zs(curves).Take(4));
            // The thirteen plate curves of types 4 and 0 to 3 come first and are closed; the walls
            // and the grid line after them are open.
            Assert.All(curves.Take(13), c => Assert.True(c.IsClosed));
            Assert.All(curves.Skip(13), c => Assert.False(c.IsClosed));
            Assert.Equal(new[] { 0.0, 0, 10, 0 }, curves[0].Points.SelectMany(p => new[] { p.X, p.Y }).Take(4));
            // The second stair segment is the third and fourth points, (2,0) to (2,1), so a stair
            // row's points pair off into segments.
            Assert.Equal(new[] { (2.0, 0.0), (2.0, 1.0) }, curves[14].Points.Select(p => (p.X, p.Y)));
            Assert.Equal(new[] { -3.5, -3.5, 0, 3.5, 7, 3.5, 0 }, Zs(curves).Skip(13));
            Assert.Equal(3, curves[18].Points.Length);
        }

        [Fact]
        public void ElementTypeNamesFollowTheirLabels()
        {
            Assert.Equal("garage plate", Building.ElementTypeName(4));
            Assert.Equal("balcony walls", Building.ElementTypeName(13));
            Assert.Equal("grid line", Building.ElementTypeName(15));
            Assert.Equal("unknown", Building.ElementTypeName(16));
            Assert.Equal("unknown", Building.ElementTypeName(17));
        }

        /// <summary>
        /// Without inlining, the scheme list is out of reach once this returns; the collection that
        /// follows checks that the buildings still work on their own.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static List<Building> FirstSchemeBuildings(string path) => Scheme.ByRsdFile(path)[0].Buildings();

        [Fact]
        public void SchemesHoldTheirBuildings()
        {
            var path = Write(Site);
            var schemes = Scheme.ByRsdFile(path);

            Assert.Equal(2, schemes.Count);
            Assert.Equal(new[] { 3.5f, 3f }, schemes[0].Buildings().Select(b => b.FloorHeight()));
            Assert.Empty(schemes[1].Buildings());

            var buildings = FirstSchemeBuildings(path);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The second building's single row is at level 0, so it has one level at height 0.
            Assert.Equal(new[] { 0f }, buildings[1].Levels());
            Assert.Equal(20, ((List<int>) buildings[0].Polycurves()["types"]).Count);
        }

        [Fact]
        public void UnreadableFilesFailToLoad()
        {
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "site.rsd");
            // Holds a scheme but no building: the scheme load succeeds with an empty list, while
            // Building.ByRsdFile fails.
            var noBuilding = Write("rsd 0 0 0\nscheme 0\n");
            // A wrong header word, a repeated boundary, a row one coordinate short of its three
            // points, and a type 17 row with zero points.
            var malformed = new[] {
                "site 0 0 0\n",
                "rsd 0 0 0\nboundary 1 0 0\nboundary 1 0 0\n",
                "rsd 0 0 0\nscheme 1\nbuilding 3 1\n0 0 1 3 0 0 1 0 1\n",
                "rsd 0 0 0\nscheme 1\nbuilding 3 1\n17 0 1 0\n",
            }.Select(Write);

            foreach (var path in malformed.Append(missing)) {
                // Every failure, including a path in a folder that does not exist, gives the same
                // message.
                Assert.Equal("Failed to load file", Assert.Throws<Exception>(() => Scheme.ByRsdFile(path)).Message);
            }
            Assert.Equal("Failed to load file", Assert.Throws<Exception>(() => Building.ByRsdFile(noBuilding)).Message);
            Assert.Empty(Scheme.ByRsdFile(noBuilding)[0].Buildings());
        }

        [Fact]
        public void PlatesOfEachKindStandAtTheLevelsOfTheirPlan()
        {
            var parts = Parts.ByBuilding(Building.ByRsdFile(Write(Site)));

            Assert.Equal(new[] { -3.5 }, Zs(parts.GaragePlates()));
            Assert.Equal(new[] { 0, 3.5, 7 }, Zs(parts.ExternalPlates(false)));
            // With true, external plates come from the type 1 rows, which start at x 1; with
            // false, from type 0 at x 0. Internal plates take type 3 (y 3) or type 2 (y 2) the
            // same way.
            Assert.Equal(new[] { 1.0, 1, 1 }, parts.ExternalPlates(true).Select(c => c.Points[0].X));
            Assert.Equal(new[] { 0.0, 0, 0 }, parts.ExternalPlates(false).Select(c => c.Points[0].X));
            Assert.Equal(new[] { 3.0, 3, 3 }, parts.InternalPlates(true).Select(c => c.Points[0].Y));
            Assert.Equal(new[] { 2.0, 2, 2 }, parts.InternalPlates(false).Select(c => c.Points[0].Y));
            Assert.All(parts.GaragePlates().Concat(parts.InternalPlates(true)), c => Assert.True(c.IsClosed));
        }

        [Fact]
        public void WallsOfEachKindStandAtTheLevelsOfTheirPlan()
        {
            var parts = Parts.ByBuilding(Building.ByRsdFile(Write(Site)));

            // Both stair segments stand at -3.5: one from x 0 to 1, the other upright at x 2.
            Assert.Equal(new[] { (0.0, 1.0, -3.5), (2.0, 2.0, -3.5) }, parts.StairWalls().Select(c => (c.Points[0].X, c.Points[1].X, c.Points[1].Z)));
            Assert.Equal(new[] { 0, 3.5, 7 }, Zs(parts.BalconyWalls()));
            Assert.All(parts.BalconyWalls(), c => Assert.Equal((2, false), (c.Points.Length, c.IsClosed)));
            // Site gives none of these seven wall kinds.
            Assert.Empty(parts.LiftWalls().Concat(parts.GarageLinerWalls()).Concat(parts.FacadeWalls()).Concat(parts.FireWalls())
                .Concat(parts.AmenityWalls()).Concat(parts.CommonWalls()).Concat(parts.UnitWalls()));
        }

        [Fact]
        public void PropertyLineWritesABoundaryThatReadsBackExactly()
        {
            var path = Path.GetTempFileName();
            var polygon = Polygon.ByPoints(new[] { Point.ByCoordinates(1234.567, 0, 0), Point.ByCoordinates(2, 0, 0), Point.ByCoordinates(2, 1.5, 0) });

            PropertyLine.ToRsdFile(polygon, Point.ByCoordinates(1234567.891, -0.3, 0), MeasurementSystem.Imperial(), path);
            var tokens = File.ReadAllText(path).Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);

            // The tokens are "rsd", the imperial flag 0, the two origin values, "boundary", the
            // point count 3 and six coordinates.
            Assert.Equal(new[] { "rsd", "0", "boundary", "3" }, tokens[..2].Concat(tokens[4..6]));
            // The origin survives as a double, while the vertex coordinates only read back as
            // floats.
            Assert.Equal(new[] { 1234567.891, -0.3 }, tokens[2..4].Select(double.Parse));
            Assert.Equal(new[] { 1234.567f, 0f, 2f, 0f, 2f, 1.5f }, tokens[6..].Select(float.Parse));
            // The file holds a boundary but no scheme, so it loads as an empty scheme list.
            Assert.Empty(Scheme.ByRsdFile(path));

            // The folder does not exist, so the write fails with its own message.
            var unwritable = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "site.rsd");
            Assert.Equal("Failed to save file", Assert.Throws<Exception>(() => PropertyLine.ToRsdFile(polygon, polygon.Points[0], MeasurementSystem.Metric(), unwritable)).Message);
        }
    }
}
