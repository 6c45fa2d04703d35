/*
 * Stand-in for the game's driving-surface materials: a material's descriptor (name, category and
 * grip per tyre type), the component that tags a mesh with one, and the terrain's material map, a
 * grid of cells over the ground each painted with a descriptor.
 */
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace FireMatCat
{
    public enum MaterialCategory { Unassigned, Ground, Tarmac, Land, Solid, RoadRoughLow, RoadRoughHigh, Vinyl }

    public class TireGrip : Il2CppObjectBase
    {
        public float sidewaysGripLoss, forwardGripLoss, rollingResistance;
    }

    public class DrivingSurfaceMaterialDescriptor : Object
    {
        public MaterialCategory materialCategory;
        public Il2CppReferenceArray<TireGrip> gripByTireType;
    }

    public class DrivingSurfaceMaterialComponent : Component
    {
        public DrivingSurfaceMaterialDescriptor surfaceMaterialDescriptor;
    }

    public class TerrainMaterialData
    {
        readonly Vector2 _origin;
        readonly float _cell;
        readonly int _columns, _rows;
        readonly DrivingSurfaceMaterialDescriptor[] _cells;

        /// <summary>A map of width by depth metres from origin (x, z), every cell holding the ground material.</summary>
        public TerrainMaterialData(Vector2 origin, float width, float depth, float cellSize, DrivingSurfaceMaterialDescriptor ground)
        {
            (_origin, _cell) = (origin, cellSize);
            _columns = Mathf.CeilToInt(width / cellSize);
            _rows = Mathf.CeilToInt(depth / cellSize);
            _cells = new DrivingSurfaceMaterialDescriptor[_columns * _rows];
            System.Array.Fill(_cells, ground);
        }

        int Cell(float x, float z)
        {
            int c = Mathf.FloorToInt((x - _origin.x) / _cell), r = Mathf.FloorToInt((z - _origin.y) / _cell);
            return c < 0 || r < 0 || c >= _columns || r >= _rows ? -1 : r * _columns + c;
        }

        /// <summary>Paints the cell under a ground point.</summary>
        public void Paint(Vector2 point, DrivingSurfaceMaterialDescriptor material)
        {
            int i = Cell(point.x, point.y);
            if (i >= 0) _cells[i] = material;
        }

        /// <summary>The material painted under a point, or null off the map.</summary>
        public DrivingSurfaceMaterialDescriptor GetDrivingSurfaceMaterial(Vector3 point)
        {
            int i = Cell(point.x, point.z);
            return i < 0 ? null : _cells[i];
        }
    }
}
