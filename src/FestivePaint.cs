/*
 * Turns a sprite's pixels into a winter version: saturated green pixels become a snow ramp, other
 * visible pixels are greyed and tinted, and a blurred mask of the grass lifts nearby art toward a
 * snow colour. When any pixel is visible, one seeded generator then places an optional string of
 * tilted lights and 3×3 snowflakes on the grass, so equal seeds give equal pictures. Coordinates
 * run top-down, and Index turns them into array positions whose first row is the bottom one. Every
 * stroke goes through Set, which paints only where the source pixel isn't transparent.
 */
using UnityEngine;

namespace BoplCosmetics;

/// <summary>Dresses the texture of the Snowy and Festive platforms.</summary>
internal static class FestivePaint
{
	/// <summary>Numbers of snowflakes falling over a match.</summary>
	internal const int LightSnow = 90;
	internal const int MediumSnow = 180;
	internal const int HeavySnow = 360;

	/// <summary>The snow sheet: the grass turned to snow, the stone tinted blue.</summary>
	internal static readonly Recipe Snowy = new Recipe
	{
		GrassDark = new Color32(118, 156, 212, 255),  // A blue-grey
		GrassLight = new Color32(252, 254, 255, 255), // Snow, barely blued against white.
		Stone = new[] { 0.832f, 0.988f, 1.2688f },
		Snow = MediumSnow
	};

	/// <summary>The winter festival sheet: the snowed platform plus strings of lights along the snow line.</summary>
	internal static readonly Recipe Festive = new Recipe
	{
		GrassDark = Snowy.GrassDark,
		GrassLight = Snowy.GrassLight,
		Stone = Snowy.Stone,
		Snow = MediumSnow,
		Lights = new[]
		{
			new Color32(255, 70, 70, 255),    // Red
			new Color32(255, 214, 60, 255),   // Yellow
			new Color32(80, 170, 255, 255),   // Blue
			new Color32(110, 230, 110, 255),  // Green
			new Color32(255, 140, 220, 255)   // Pink
		}
	};

	/// <summary>A sheet's colours: the snowbank, the snowy stone's tint, and the strings of lights.</summary>
	internal sealed class Recipe
	{
		/// <summary>
		/// Grass at value 0.5 or below becomes this colour, and at 0.92 or above it becomes
		/// GrassLight; the snow colour is also derived from GrassLight.
		/// </summary>
		public Color32 GrassDark;
		public Color32 GrassLight;
		/// <summary>
		/// Multipliers for red, green and blue, read at indexes 0 to 2; null leaves stone pixels as
		/// they were.
		/// </summary>
		public float[] Stone;
		public Color32[] Lights;
		public int Snow;
	}

	private static readonly Color32 Wire = new Color32(40, 34, 30, 255);
	private static readonly Color32 Socket = new Color32(60, 60, 64, 255);

	/// <summary>
	/// Largest tilt of a light either way, in radians.
	/// </summary>
	private const float MaxTilt = 0.35f;

	/// <summary>Paints the Snowy sheet, or the Festive one with lights.</summary>
	internal static Color32[] Paint(Color32[] pixels, int width, int height, bool lights, int seed)
	{
		return PaintRecipe(pixels, width, height, lights ? Festive : Snowy, true, seed);
	}

	internal static Color32[] PaintRecipe(Color32[] pixels, int width, int height, Recipe recipe, bool allowLights, int seed)
	{
		// The snow colour: the light grass halfway to a pale blue.
		Color32 snow = Lerp(recipe.GrassLight, new Color32(225, 240, 255, 255), 0.5f, 255);
		int n = width * height;
		// The copy takes all the paint while every test reads the untouched source, so snow and
		// lights never change what counts as grass, outline or art.
		Color32[] result = (Color32[])pixels.Clone();
		float[] snowy = new float[n];

		for (int i = 0; i < n; i++)
		{
			Color32 p = pixels[i];
			if (p.a == 0) continue;
			Hsv(p, out float hue, out float saturation, out float value);
			// value is the largest channel, so this keeps pixels whose channels are all under 51,
			// the same cut the snowbank applies.
			if (value < 0.2f) continue; // The outlines stay.

			// A hue between 0.15 and 0.45 is about 54° to 162°. Pure green (0, 255, 0) has hue 1/3
			// and saturation 1, so it passes.
			if (hue > 0.15f && hue < 0.45f && saturation > 0.35f) // Grass.
			{
				// For example, value 0.71 gives (0.21 / 0.42)^1.3 = 0.5^1.3 ≈ 0.41 of the way from
				// GrassDark to GrassLight.
				float t = (float)System.Math.Pow(Clamp01((value - 0.5f) / 0.42f), 1.3);
				result[i] = Lerp(recipe.GrassDark, recipe.GrassLight, t, p.a);
				snowy[i] = 1f;
			}
			else
			{
				// Everything else is stone: greyed and tinted.
				float grey = 0.3f * p.r + 0.59f * p.g + 0.11f * p.b;
				if (recipe.Stone != null)
				{
					// With the Snowy tint, a grey (100, 100, 100) becomes about (83, 99, 127): 70%
					// grey plus 30% of the channel is 100, times each multiplier.
					result[i] = new Color32(Stone(grey, p.r, recipe.Stone[0]), Stone(grey, p.g, recipe.Stone[1]), Stone(grey, p.b, recipe.Stone[2]), p.a);
				}
			}
		}

		// The snowbank: the grass grown by 4px and blurred three times, blended in at up to 25% where the art isn't dark.
		float[] bank = Blur(Blur(Blur(Grow(snowy, width, height, 4), width, height, 4), width, height, 4), width, height, 4);
		// Grow takes a 9×9 max and each Blur a 9-wide mean, so the bank reaches up to 16 px past
		// the grass: 1 inside wide grass, falling toward 0. At 1, a pixel moves a quarter of the
		// way to the snow colour.
		for (int i = 0; i < n; i++)
		{
			if (pixels[i].a != 0 && bank[i] > 0.001f && Mathf.Max(pixels[i].r, Mathf.Max(pixels[i].g, pixels[i].b)) >= 51) // Above 20% value.
				result[i] = Over(result[i], snow, bank[i] * 0.25f);
		}

		if (!Bounds(pixels, width, height, out int left, out int top, out int right, out int bottom))
			return result;

		float boxWidth = right - left + 1;
		float boxHeight = bottom - top + 1;
		// The lights draw from this generator before the flakes, so the number of lights drawn
		// changes where the flakes land.
		System.Random random = new System.Random(seed);

		// Strings of lights, along the snow line; then snowflakes on the grass.
		if (allowLights && recipe.Lights != null && recipe.Lights.Length > 0)
			StringOfLights(result, pixels, width, height, left, top, right, boxWidth, boxHeight, recipe.Lights, random);

		// Snowflakes: one per 2500 pixels of the art's bounds, kept only where there's grass.
		int flakes = (int)(boxWidth * boxHeight / 2500f);
		// For example, a 500×200 box gives 40 tries. A try that lands off grass is dropped, not
		// retried, and a flake's 3×3 may spill past the grass but never onto transparent pixels.
		for (int i = 0; i < flakes; i++)
		{
			int x = left + random.Next((int)boxWidth);
			int y = top + random.Next((int)boxHeight);
			if (snowy[Index(x, y, width, height)] < 0.5f) continue;
			for (int dy = -1; dy <= 1; dy++)
				for (int dx = -1; dx <= 1; dx++)
					Set(result, pixels, width, height, x + dx, y + dy, snow, 1f);
		}

		return result;
	}

	/// <summary>The lights hang from a wavy wire a fifth of the way down the art, spread evenly over its middle 76%, each tilted at random.</summary>
	private static void StringOfLights(
		Color32[] result, Color32[] pixels, int width, int height,
		int left, int top, int right, float boxWidth, float boxHeight,
		Color32[] colors, System.Random random)
	{
		// waves counts half periods across the box: a 400×100 box gives 6, which is three full
		// swings. The floor of 2 keeps one full swing on tall art.
		int waves = Mathf.Max(2, (int)Mathf.Round(boxWidth / boxHeight * 1.5f));
		System.Func<float, float> line = x => top + boxHeight * 0.2f + Mathf.Sin((x - left) / boxWidth * Mathf.PI * waves) * boxHeight * 0.04f;

		// Where the art spans the line's row.
		int row = Mathf.RoundToInt(top + boxHeight * 0.2f);
		// a and b become the first and last columns where the source alpha on the baseline row is
		// over 128.
		int a = -1, b = -1;
		for (int x = left; x <= right; x++)
			if (pixels[Index(x, row, width, height)].a > 128) { if (a < 0) a = x; b = x; }
		if (a < 0) return; // No art at the line; no lights.

		// The wire: 1% of the height thick (at least two pixels), kept inside the middle 76% and in from the art's ends.
		float thick = Mathf.Max(2f, (int)(boxHeight * 0.01f));
		// The wire stays in from a and b by the larger of three wire widths and 7% of the height;
		// if no span is left, nothing is drawn.
		float stringHalf = Mathf.Max(thick * 3f, boxHeight * 0.07f);
		float wireLeft = Mathf.Max(left + boxWidth * 0.12f, a + stringHalf);
		float wireRight = Mathf.Min(left + boxWidth * 0.88f, b - stringHalf);
		if (wireRight <= wireLeft) return;

		for (int x = (int)wireLeft; x <= (int)wireRight; x++)
		{
			// Each column spans from its own y to the next column's y, widened by half the
			// thickness, so steep parts of the sine leave no gaps.
			float y1 = line(x), y2 = line(x + 1);
			int low = (int)Mathf.Floor(Mathf.Min(y1, y2) - thick / 2f);
			int high = (int)Mathf.Ceil(Mathf.Max(y1, y2) + thick / 2f);
			for (int y = low; y <= high; y++)
				Set(result, pixels, width, height, x, y, Wire, 1f);
		}

		// About one light per 12% of the height across the middle 76%: a 400×100 box gives
		// (int)(304 / 12) = 25, and never fewer than 4.
		int count = Mathf.Max(4, (int)(boxWidth * 0.76f / (boxHeight * 0.12f)));
		for (int i = 0; i < count; i++)
		{
			float sx = left + boxWidth * 0.12f + (i + 0.5f) * boxWidth * 0.76f / count;
			// A skipped light keeps its colour slot and uses no random number.
			if (sx < wireLeft || sx > wireRight) continue; // Off the wire.
			float sy = line(sx);
			Color32 color = colors[i % colors.Length];
			float angle = ((float)random.NextDouble() * 2f - 1f) * MaxTilt;
			float sin = Mathf.Sin(angle), cos = Mathf.Cos(angle);
			// x(d) and y(d) give the point d pixels down the tilted hanging line from (sx, sy); y
			// grows downwards, so the bulb hangs below the wire.
			System.Func<float, float> x = down => sx - sin * down, y = down => sy + cos * down;

			Ellipse(result, pixels, width, height, x(boxHeight * 0.05f), y(boxHeight * 0.05f), boxHeight * 0.06f, boxHeight * 0.06f, angle, color, 0.4313726f, 0.6f); // The glow: 110/255 strong, soft-edged.
			Box(result, pixels, width, height, x(boxHeight * 0.0075f), y(boxHeight * 0.0075f), boxHeight * 0.012f, boxHeight * 0.0125f, angle, Socket); // The fixing.
			Ellipse(result, pixels, width, height, x(boxHeight * 0.045f), y(boxHeight * 0.045f), boxHeight * 0.02f, boxHeight * 0.03f, angle, color, 1f, 0.12f); // The bulb: full, nearly hard-edged.
		}
	}

	/// <summary>Index of an x/y in top-down rows.</summary>
	private static int Index(int x, int y, int width, int height) => (height - 1 - y) * width + x;

	/// <summary>
	/// Coordinates off the image are dropped, not wrapped, and the transparency test reads the
	/// source, so nothing is painted onto a pixel the source leaves clear.
	/// </summary>
	private static void Set(Color32[] result, Color32[] pixels, int width, int height, int x, int y, Color32 color, float amount)
	{
		if (x < 0 || y < 0 || x >= width || y >= height) return;
		int index = Index(x, y, width, height);
		if (pixels[index].a == 0) return; // Only painted over the art.
		result[index] = Over(result[index], color, amount);
	}

	/// <summary>A rotated rectangle of half-sizes halfX/halfY, painted wherever a pixel centre lies within half a pixel of it.</summary>
	private static void Box(Color32[] result, Color32[] pixels, int width, int height, float cx, float cy, float halfX, float halfY, float angle, Color32 color)
	{
		float reach = Mathf.Sqrt(halfX * halfX + halfY * halfY) + 1f;
		float sin = Mathf.Sin(angle), cos = Mathf.Cos(angle);
		for (int y = (int)Mathf.Floor(cy - reach); y <= (int)Mathf.Ceil(cy + reach); y++)
			for (int x = (int)Mathf.Floor(cx - reach); x <= (int)Mathf.Ceil(cx + reach); x++)
			{
				float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
				float along = dx * cos + dy * sin, across = -dx * sin + dy * cos;
				if (Mathf.Abs(along) <= halfX + 0.5f && Mathf.Abs(across) <= halfY + 0.5f)
					Set(result, pixels, width, height, x, y, color, 1f);
			}
	}

	/// <summary>A rotated ellipse whose edge fades out over a band soft wide, centred on its rim.</summary>
	private static void Ellipse(Color32[] result, Color32[] pixels, int width, int height, float cx, float cy, float rx, float ry, float angle, Color32 color, float amount, float soft)
	{
		float reach = (1f + soft) * Mathf.Max(rx, ry);
		float sin = Mathf.Sin(angle), cos = Mathf.Cos(angle);
		for (int y = (int)Mathf.Floor(cy - reach); y <= (int)Mathf.Ceil(cy + reach); y++)
			for (int x = (int)Mathf.Floor(cx - reach); x <= (int)Mathf.Ceil(cx + reach); x++)
			{
				float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
				float along = (dx * cos + dy * sin) / rx, across = (-dx * sin + dy * cos) / ry;
				float distance = Mathf.Sqrt(along * along + across * across);
				// With soft 0.6, a distance up to 0.7 gives 1, the rim at 1 gives 0.5, and 1.3 or
				// more gives 0.
				float coverage = Clamp01((1f + soft / 2f - distance) / soft); // 1 inside the band, down to 0 at its outer edge.
				if (coverage > 0f) Set(result, pixels, width, height, x, y, color, amount * coverage);
			}
	}

	/// <summary>The non-transparent pixels' bounds, in top-down y. False when there are none.</summary>
	internal static bool Bounds(Color32[] pixels, int width, int height, out int left, out int top, out int right, out int bottom)
	{
		// Starting past the far edges lets the first visible pixel set all four bounds; right
		// stays −1 only when no visible pixel is found.
		left = width; top = height; right = -1; bottom = -1;
		for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++)
				if (pixels[Index(x, y, width, height)].a > 0)
				{
					left = Mathf.Min(left, x); right = Mathf.Max(right, x);
					top = Mathf.Min(top, y); bottom = Mathf.Max(bottom, y);
				}
		return right >= 0;
	}

	/// <summary>A max filter with a square radius.</summary>
	private static float[] Grow(float[] values, int width, int height, int r)
	{
		// A pass along the rows and then one down the columns, each a 1D max clipped at the edges,
		// give the max over a (2r+1)-square window. Maxima start at 0, so negative values come out
		// as 0. The code works in array order rather than through Index, which makes no difference
		// for a symmetric window.
		float[] rows = new float[values.Length];
		for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++)
			{
				float max = 0f;
				for (int i = Mathf.Max(0, x - r); i <= Mathf.Min(width - 1, x + r); i++)
					max = Mathf.Max(max, values[y * width + i]);
				rows[y * width + x] = max;
			}
		float[] result = new float[values.Length];
		for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++)
			{
				float max = 0f;
				for (int j = Mathf.Max(0, y - r); j <= Mathf.Min(height - 1, y + r); j++)
					max = Mathf.Max(max, rows[j * width + x]);
				result[y * width + x] = max;
			}
		return result;
	}

	/// <summary>A separable box blur (two sliding passes) with edges clamped.</summary>
	private static float[] Blur(float[] values, int width, int height, int r)
	{
		// Each row's sum starts over −r..r with indexes clamped, repeating the edge value. It then
		// slides by adding the entry coming in on the right and dropping the one leaving on the
		// left. The columns repeat this on the row results, so the divisor stays 2r+1 even at the
		// edges.
		float[] rows = new float[values.Length];
		float count = 2 * r + 1;
		for (int y = 0; y < height; y++)
		{
			float sum = 0f;
			for (int i = -r; i <= r; i++) sum += values[y * width + Mathf.Min(width - 1, Mathf.Max(0, i))];
			for (int x = 0; x < width; x++)
			{
				rows[y * width + x] = sum / count;
				sum += values[y * width + Mathf.Min(width - 1, x + r + 1)] - values[y * width + Mathf.Max(0, x - r)];
			}
		}
		float[] result = new float[values.Length];
		for (int x = 0; x < width; x++)
		{
			float sum = 0f;
			for (int j = -r; j <= r; j++) sum += rows[Mathf.Min(height - 1, Mathf.Max(0, j)) * width + x];
			for (int y = 0; y < height; y++)
			{
				result[y * width + x] = sum / count;
				sum += rows[Mathf.Min(height - 1, y + r + 1) * width + x] - rows[Mathf.Max(0, y - r) * width + x];
			}
		}
		return result;
	}

	/// <summary>A stone channel: 70% grey and 30% its own value, times the tint, capped at 255.</summary>
	private static byte Stone(float grey, byte channel, float tint)
	{
		return (byte)Mathf.RoundToInt(Mathf.Min(255f, (grey * 0.7f + channel * 0.3f) * tint));
	}

	private static Color32 Lerp(Color32 a, Color32 b, float t, byte alpha)
	{
		return new Color32(
			(byte)Mathf.RoundToInt(a.r + (b.r - a.r) * t),
			(byte)Mathf.RoundToInt(a.g + (b.g - a.g) * t),
			(byte)Mathf.RoundToInt(a.b + (b.b - a.b) * t),
			alpha);
	}

	private static Color32 Over(Color32 under, Color32 color, float amount)
	{
		amount = Clamp01(amount);
		return new Color32(
			(byte)Mathf.RoundToInt(under.r + (color.r - under.r) * amount),
			(byte)Mathf.RoundToInt(under.g + (color.g - under.g) * amount),
			(byte)Mathf.RoundToInt(under.b + (color.b - under.b) * amount),
			under.a);
	}

	private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

	internal static void Hsv(Color32 p, out float hue, out float saturation, out float value)
	{
		float r = p.r / 255f, g = p.g / 255f, b = p.b / 255f;
		float max = Mathf.Max(r, Mathf.Max(g, b)), min = Mathf.Min(r, Mathf.Min(g, b));
		value = max;
		float delta = max - min;
		// Black gets saturation 0 and any grey gets hue 0, so neither can pass the grass test.
		saturation = max <= 0f ? 0f : delta / max;
		if (delta <= 0f) hue = 0f;
		else if (max == r) hue = ((g - b) / delta) / 6f;
		else if (max == g) hue = (2f + (b - r) / delta) / 6f;
		else hue = (4f + (r - g) / delta) / 6f;
		// Only the red branch can go negative, when blue exceeds green; adding 1 keeps the hue
		// within 0 to 1.
		if (hue < 0f) hue += 1f;
	}
}
