using System.Collections.Generic;
using System.Linq;

namespace WelvoVan.Models
{
    public static partial class ClipEffectCatalog
    {
        /// <summary>The crop parameter that, when on, applies the crop before the transform.</summary>
        public const string CropBeforeTransformParam = "Crop Before Transform";

        /// <summary>True when the crop's parameters put it before the transform; a crop without the parameter comes after.</summary>
        public static bool CropBeforeTransform(IEnumerable<EffectParameter> parameters) =>
            parameters.FirstOrDefault(p => p.Name == CropBeforeTransformParam)?.IsBoolValue == true;
    }
}
