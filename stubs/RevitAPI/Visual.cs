// Stand-in for Revit's API (RevitAPI.dll): rendering assets of materials and their editing scope.
// Plain behaviour written from AltaTro's calls: it keeps what the add-in gives it and hands it back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    public abstract class AssetProperty
    {
        private Asset connected;
        public string Name { get; }
        protected AssetProperty(string name) { Name = name; }

        public Asset GetSingleConnectedAsset() => connected;

        /// <summary>Connects a new asset of the schema, holding the schema's properties.</summary>
        public void AddConnectedAsset(string schemaId)
        {
            if (schemaId != "UnifiedBitmap")
                throw new ArgumentException("Unknown asset schema " + schemaId);
            connected = UnifiedBitmap.NewAsset();
        }

        internal AssetProperty Copy()
        {
            var copy = (AssetProperty)MemberwiseClone();
            copy.connected = connected?.Copy();
            return copy;
        }
    }

    public class AssetPropertyDouble : AssetProperty
    {
        public AssetPropertyDouble(string name) : base(name) { }
        public double Value { get; set; }
    }

    public class AssetPropertyDistance : AssetProperty
    {
        public AssetPropertyDistance(string name) : base(name) { }
        public double Value { get; set; }
    }

    public class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name) : base(name) { }
        public string Value { get; set; } = "";
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        public AssetPropertyBoolean(string name) : base(name) { }
        public bool Value { get; set; }
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        private Color color = new Color(255, 255, 255);
        public AssetPropertyDoubleArray4d(string name) : base(name) { }
        public void SetValueAsColor(Color value) { color = value; }
        public Color GetValueAsColor() => color;
    }

    public class Asset
    {
        private List<AssetProperty> properties = new List<AssetProperty>();
        public string Name { get; }
        public Asset(string name) { Name = name; }
        public void Add(AssetProperty property) { properties.Add(property); }
        public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);

        internal Asset Copy()
        {
            var copy = (Asset)MemberwiseClone();
            copy.properties = properties.Select(p => p.Copy()).ToList();
            return copy;
        }
    }

    /// <summary>Start hands out a copy of the asset; Commit writes it back to the element.</summary>
    public class AppearanceAssetEditScope : IDisposable
    {
        private readonly Document doc;
        private AppearanceAssetElement element;
        private Asset editable;

        public AppearanceAssetEditScope(Document document) { doc = document; }

        public Asset Start(ElementId assetElementId)
        {
            doc.CheckModifiable();
            element = (AppearanceAssetElement)doc.GetElement(assetElementId);
            return editable = element.Asset.Copy();
        }

        /// <summary>
        /// updateRenderingAsset is ignored; the edited copy simply replaces the element's asset.
        /// </summary>
        public void Commit(bool updateRenderingAsset)
        {
            if (element == null)
                throw new InvalidOperationException("The edit scope has not been started.");
            element.Asset = editable;
            element = null;
        }

        public void Dispose() { element = null; }
    }

    /// <summary>Property names of the image texture schema.</summary>
    public static class UnifiedBitmap
    {
        public static string UnifiedbitmapBitmap => "unifiedbitmap_Bitmap";
        public static string TextureURepeat => "texture_URepeat";
        public static string TextureVRepeat => "texture_VRepeat";
        public static string TextureScaleLock => "texture_ScaleLock";
        public static string TextureRealWorldScaleX => "texture_RealWorldScaleX";
        public static string TextureRealWorldScaleY => "texture_RealWorldScaleY";
        public static string TextureRealWorldOffsetX => "texture_RealWorldOffsetX";
        public static string TextureRealWorldOffsetY => "texture_RealWorldOffsetY";

        internal static Asset NewAsset()
        {
            var asset = new Asset("UnifiedBitmap");
            asset.Add(new AssetPropertyString(UnifiedbitmapBitmap));
            foreach (var name in new[] { TextureURepeat, TextureVRepeat, TextureScaleLock })
                asset.Add(new AssetPropertyBoolean(name) { Value = true });
            foreach (var name in new[] { TextureRealWorldScaleX, TextureRealWorldScaleY })
                asset.Add(new AssetPropertyDistance(name) { Value = 1 });
            foreach (var name in new[] { TextureRealWorldOffsetX, TextureRealWorldOffsetY })
                asset.Add(new AssetPropertyDistance(name));
            return asset;
        }
    }
}
