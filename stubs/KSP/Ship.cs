// Stand-in for the game's vessel under construction in the editor (Kerbal Space Program, which
// cannot be had here): the ship, its parts with their resources and engine modules, as plain
// settable types with only what the mod's start and the fuel-flow stand-in read. Masses are in kg,
// thrust in N.
using System.Collections.Generic;

public class ShipConstruct
{
    public string shipName = "";
    public List<Part> parts = new List<Part>();
}

public class Part
{
    public uint persistentId;
    public string partName = "";
    /// <summary>Dry mass.</summary>
    public double mass;
    /// <summary>The stage that activates the part, and the stage whose activation drops it (-1 never).</summary>
    public int stage, separatedInStage = -1;
    public List<PartResource> resources = new List<PartResource>();
    public List<ModuleEngines> engines = new List<ModuleEngines>();
}

public class PartResource
{
    public int id;
    public string resourceName = "";
    /// <summary>Units held and units the part can hold; density is the mass of one unit.</summary>
    public double amount, maxAmount, density;
}

public class ModuleEngines
{
    /// <summary>Vacuum thrust.</summary>
    public double maxThrust;
    /// <summary>Isp by pressure in atm.</summary>
    public Curve atmosphereCurve = new Curve();
    public List<Propellant> propellants = new List<Propellant>();
}

public class Propellant
{
    public int id;
    /// <summary>Units of this resource in one unit of the engine's mix.</summary>
    public double ratio;
}

/// <summary>Keys rising strictly, each with a value and, optionally, incoming and outgoing tangents.</summary>
public class Curve
{
    public double[] keys = new double[0], values = new double[0], inTangents, outTangents;
}

public partial class EditorLogic
{
    public ShipConstruct ship = new ShipConstruct();
}
