namespace ControllerMapper.Mapping;

/// <summary>
/// One slice of a radial menu: a display label and the output it sends.
/// </summary>
public sealed record RadialSlice(string Label, MappingOutput Output);

/// <summary>
/// Radial menu state: the menu shown and the selected slice index.
/// </summary>
public sealed record RadialMenuState(RadialMenu Menu, int SelectedIndex);

/// <summary>
/// A radial (pie) menu: slices around the circle, chosen with a selector.
/// </summary>
public sealed record RadialMenu(
	Guid Id,
	string Name,
	RadialSelector Selector,
	RadialSlice[] Slices)
{
	/// <summary>Maximum number of radial menus a profile can hold.</summary>
	public const int MaxMenus = 8;

	/// <summary>Fewest slices a menu may have.</summary>
	public const int MinSlices = 2;

	/// <summary>Maximum slices per menu.</summary>
	public const int MaxSlices = 8;

	/// <summary>
	/// Slice index the stick position (x, y), with up as +y, points at, given
	/// <paramref name="count"/> slices and the centre dead zone; -1 while
	/// inside it. Slice 0 is centred on the top (up); indices run clockwise.
	/// </summary>
	public static int SliceAt(double x, double y, int count, double threshold)
	{
		// Non-positive count returns -1 before dividing; radius equal to threshold counts as
		// outside the dead zone.
		if (count <= 0 || Math.Sqrt((x * x) + (y * y)) < threshold)
		{
			return -1;
		}

		// Clockwise bearing from up, in [0, 360); each slice spans one sector
		// centred on its own bearing.
		var bearing = ((Math.Atan2(x, y) * 180 / Math.PI) + 360) % 360;
		var sector = 360.0 / count;
		// Half a sector offsets slices onto their bearings: with 4 slices, 350° gives (350+45)/90
		// = 4, wrapped to slice 0.
		return (int)((bearing + (sector / 2)) / sector) % count;
	}

	/// <summary>Equality comparing the slices element by element.</summary>
	public bool SameAs(RadialMenu other)
	{
		// Generated record equality compares Slices by reference; this compares them in order,
		// element by element.
		return Id == other.Id &&
			   Name == other.Name &&
			   Selector == other.Selector &&
			   Slices.SequenceEqual(other.Slices);
	}
}
