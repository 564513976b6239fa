using static WelvoVan.Media.Localization.Strings;
namespace WelvoVan.Media;

/// <summary>
/// Лёгкий прямоугольник композит-области клипа на дорожке,
/// в долях холста [0..1].
/// </summary>
public readonly struct RectF
{
    public readonly float X0, Y0, X1, Y1;

    public RectF(float x0, float y0, float x1, float y1)
    {
        X0 = x0;
        Y0 = y0;
        X1 = x1;
        Y1 = y1;
    }

    /// <summary>
    /// Zero-width and inverted rectangles both count as empty.
    /// </summary>
    public bool IsEmpty => X1 <= X0 || Y1 <= Y0;

    public static readonly RectF Full = new(0f, 0f, 1f, 1f);
}

/// <summary>
/// Аналитический классификатор слоёв: относит клип дорожки к Hidden / Transparent /
/// Occluder (непрозрачный и полностью покрывающий холст) и вычисляет его
/// прямоугольник назначения.
/// </summary>
public static class LayerOcclusion
{
    private const double Tolerance = 0.0001;

    public enum Kind
    {
        /// <summary>
        /// Слой невидим: его область пуста или лежит за пределами холста,
        /// либо opacity <= 0.001.
        /// </summary>
        Hidden,

        /// <summary>
        /// Слой что-то рисует, но не перекрывает холст целиком, поэтому
        /// слои под ним остаются видимыми.
        /// </summary>
        Transparent,

        /// <summary>
        /// Слой полностью непрозрачен (opacity >= 0.9999, без затуханий, масок,
        /// альфы, прозрачных фильтров, поворота и обрезки, с обычным режимом
        /// наложения) и покрывает весь холст с допуском 1e-4.
        /// Слои под ним можно не рисовать.
        /// </summary>
        Occluder,
    }

    /// <summary>
    /// Классифицирует video клип. Клип расположен по центру холста; положение
    /// PositionX/PositionY задаётся в пикселях холста. dest — композит-область в долях холста.
    /// </summary>
    public static Kind Classify(TimelineSegment segment, double canvasWidth, double canvasHeight, out RectF dest)
    {
        // The rectangle is computed before any early return so that the out parameter is always
        // set.
        dest = ComputeDestRect(segment, canvasWidth, canvasHeight);

        // Практически нулевая непрозрачность.
        if (segment.Opacity <= 0.001f)
        {
            return Kind.Hidden;
        }

        // Пустая область или область за пределами холста.
        if (dest.IsEmpty || dest.X1 <= 1e-6 || dest.X0 >= 1 - 1e-6 || dest.Y1 <= 1e-6 || dest.Y0 >= 1 - 1e-6)
        {
            return Kind.Hidden;
        }

        // Example: ScaleX 1 with PositionX 192 on a 1920 canvas gives 0.1..1.1, which does not
        // cover the canvas and is Transparent.
        bool coversCanvas = dest.X0 <= Tolerance && dest.Y0 <= Tolerance && dest.X1 >= 0.9999 && dest.Y1 >= 0.9999;
        if (!coversCanvas)
        {
            return Kind.Transparent;
        }

        // Перекрывает нижние слои только полностью непрозрачный клип без затуханий,
        // переходов, масок, альфы, прозрачных фильтров, поворота и обрезки,
        // с обычным режимом наложения.
        if (segment.Opacity >= 0.9999 && !segment.HasFadeOrTransition && !segment.HasMaskEffect && !segment.HasSourceAlpha && !segment.HasTransparentFilter && IsNormalBlend(segment.BlendMode) && Math.Abs(segment.RotationDegrees) <= Tolerance && segment.CropLeft <= Tolerance && segment.CropTop <= Tolerance && segment.CropRight <= Tolerance && segment.CropBottom <= Tolerance)
        {
            return Kind.Occluder;
        }

        return Kind.Transparent;
    }

    /// <summary>Область клипа на холсте в долях холста.</summary>
    public static RectF ComputeDestRect(TimelineSegment segment, double canvasWidth, double canvasHeight)
    {
        var width = segment.ScaleX;
        var height = segment.ScaleY;
        // A canvas size of zero or less is replaced with 1, which avoids division by zero; in that
        // case the position acts directly in canvas fractions.
        var cw = canvasWidth > 0 ? canvasWidth : 1;
        var ch = canvasHeight > 0 ? canvasHeight : 1;
        // Position is in canvas pixels from the centre. For example, 192 on 1920 moves the centre
        // from 0.5 to 0.6.
        var cx = 0.5 + segment.PositionX / cw;
        var cy = 0.5 + segment.PositionY / ch;
        // Scale is already a fraction of the canvas, so 1.0 spans the full width around the
        // centre.
        var x0 = (float)(cx - width / 2.0);
        var y0 = (float)(cy - height / 2.0);
        var x1 = (float)(cx + width / 2.0);
        var y1 = (float)(cy + height / 2.0);
        return new RectF(x0, y0, x1, y1);
    }

    public static bool IsNormalBlend(string blendMode) =>
        string.IsNullOrEmpty(blendMode) || string.Equals(blendMode, T("LayerOcclusion.BlendNormal"), StringComparison.OrdinalIgnoreCase);
}
