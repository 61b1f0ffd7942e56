/*
 * Defines the shared parameters the export reads and writes. Each ParameterData holds a fixed
 * GUID, a name, a value type and the categories it binds to. PrepareParameters fills the static
 * fields from the given document. It must run before ExportWinModel touches any of them, because
 * they stay null until then.
 */
using Autodesk.Revit.DB;
using System;

namespace AltaTro
{
    static class ParameterLookup
    {
        public static ParameterData SiteLandTitleNumber;
        public static ParameterData NK_OccupancyType;
        public static ParameterData NK_BuildingID;
        public static ParameterData NK_QtoBuildingHeight;
        public static ParameterData NK_GrossPlannedArea;
        public static ParameterData NK_NetPlannedArea;
        public static ParameterData IfcLongName;
        public static ParameterData NK_IsExternal;
        public static ParameterData NK_LoadBearing;
        public static ParameterData NK_TrueNorth;
        internal static void PrepareParameters(Document doc)
        {
            // Converts the project information category id into its built-in category, used to
            // bind the project-level parameters.
            BuiltInCategory projBic = (BuiltInCategory)(int)CompUnits.GetIdValue(doc.ProjectInformation.Category.Id);
            BuiltInCategory flrBic = BuiltInCategory.INVALID;
            BuiltInCategory wallBic = BuiltInCategory.INVALID;
            var cats = doc.Settings.Categories;
            // Floors and Walls are found by their displayed names. If no category matches, the
            // value stays INVALID.
            foreach (Category c in cats)
            {
                if(c.Name == "Floors")
                {
                    flrBic = (BuiltInCategory)(int)CompUnits.GetIdValue(c.Id);
                }
                if(c.Name == "Walls")
                {
                    wallBic = (BuiltInCategory)(int)CompUnits.GetIdValue(c.Id);
                }
            }
            // CheckSharedParameters and every get_Parameter lookup match on these GUIDs. Changing
            // one leaves existing values unreachable, and the next export adds a new parameter.
            SiteLandTitleNumber = new ParameterData(new Guid("{6EF2569A-CBF5-46E5-8EFC-CBD893278810}"), "SiteLandTitleNumber", ParamType.Text, new BuiltInCategory[] { projBic });
            NK_OccupancyType = new ParameterData(new Guid("{A4289ADB-F92F-4291-8044-5B9644242E89}"), "NK_OccupancyType", ParamType.Text, new BuiltInCategory[] { projBic });
            NK_BuildingID = new ParameterData(new Guid("{07069471-8904-46EB-8894-1222F28613F5}"), "NK_BuildingID", ParamType.Text, new BuiltInCategory[] { projBic });
            NK_QtoBuildingHeight = new ParameterData(new Guid("{ED5EF597-C543-4389-B862-6E4E2D4023F6}"), "NK_QtoBuildingHeight", ParamType.Length, new BuiltInCategory[] { projBic });
            // NK_GrossPlannedArea binds to both project information and levels, so it holds the
            // building total as well as the per-level areas.
            NK_GrossPlannedArea = new ParameterData(new Guid("{5D39A711-3420-48C0-AAA3-A7120195E474}"), "NK_GrossPlannedArea",ParamType.Area, new BuiltInCategory[] { projBic,  BuiltInCategory.OST_Levels});
            NK_NetPlannedArea = new ParameterData(new Guid("{C83FF2FA-B522-48DE-9C2C-49727081C0E3}"), "NK_NetPlannedArea", ParamType.Area, new BuiltInCategory[] { BuiltInCategory.OST_Levels });
            IfcLongName = new ParameterData(new Guid("{2DDBC108-82CF-446E-9814-6F6955725786}"), "IfcLongName", ParamType.Text, new BuiltInCategory[] { BuiltInCategory.OST_Levels });
            NK_IsExternal = new ParameterData(new Guid("{75941EA6-EB00-4415-99C7-067E5B73130E}"), "NK_IsExternal", ParamType.Bool, new BuiltInCategory[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, wallBic,flrBic});
            NK_LoadBearing = new ParameterData(new Guid("{4D816208-1285-4F51-A00D-C297C1FE331B}"), "NK_LoadBearing", ParamType.Bool, new BuiltInCategory[] {wallBic,flrBic });
            NK_TrueNorth = new ParameterData(new Guid("{BF587D68-67CE-4298-9BAA-B38775AE69AF}"), "NK_TrueNorth", ParamType.Angle, new BuiltInCategory[] { projBic });
        }
    }
    /// <summary>
    /// Plain holder of one shared parameter definition. Its fields are set once by the constructor.
    /// </summary>
    class ParameterData
    {
        public Guid Id;
        public string Name;
        public ParamType Type;
        public BuiltInCategory[] Categories;
        public ParameterData(Guid id, string name, ParamType type, BuiltInCategory[] categories)
        {
            Id = id;
            Name = name;
            Type = type;
            Categories = categories;
        }
    }
}
