namespace ExplorateurPlus
{
    /// <summary>What an artwork of the gallery is shown on: the wall, or a stand on the floor.</summary>
    internal enum ArtworkSupport
    {
        Wall = 0,
        Plinth,
        Pedestal,
        Sellette,
        DisplayStand
    }

    /// <summary>Weight class of an object, which picks its stand when its description names none.</summary>
    internal enum ObjectWeight
    {
        Light,
        Medium,
        Heavy
    }

    /// <summary>
    /// How far a Backrooms storey is lit while the walk changes floor: the level and the point the
    /// light spreads from, the share of wall spots and lamps lit, and the ambient strength (0..1).
    /// </summary>
    internal struct FloorLighting
    {
        internal int Level;
        internal System.Windows.Point Origin;
        internal double Spots;
        internal double Lamps;
        internal double Ambient;
    }
}
