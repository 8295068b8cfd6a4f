namespace ControllerMapper.Mapping;

using ControllerMapper.Input;

/// <summary>
/// A shift button that swaps part of the mapping while the layer is active,
/// activated according to <see cref="Mode"/>.
/// While active, <see cref="Mappings"/> replace the base mapping for their
/// inputs; every input with no layer mapping falls through to the base
/// mapping, so a layer is a sparse overlay rather than a full mapping copy.
/// </summary>
public sealed record ShiftLayer(
	Guid Id,
	string Name,
	ControllerButtons ShiftButton,
	ShiftLayerMode Mode,
	ControllerMapping[] Mappings)
{
	/// <summary>Maximum number of shift layers a profile can hold.</summary>
	public const int MaxLayers = 10;

	/// <summary>
	/// The layer's replacement output for <paramref name="button"/>, or
	/// <see langword="null"/> if input falls through to the base mapping.
	/// </summary>
	public MappingOutput? OutputFor(ControllerButtons button)
	{
		// First mapping for a button wins; later duplicates are never reached, and an empty array
		// always yields null.
		foreach (var mapping in Mappings)
		{
			if (mapping.Input == button)
			{
				return mapping.Output;
			}
		}

		return null;
	}

	/// <summary>
	/// Equality comparing the mappings element by element.
	/// </summary>
	public bool SameAs(ShiftLayer other)
	{
		// Generated record equality compares Mappings by reference; order matters here, so
		// reordered mappings are not the same.
		return Id == other.Id &&
			   Name == other.Name &&
			   ShiftButton == other.ShiftButton &&
			   Mode == other.Mode &&
			   Mappings.SequenceEqual(other.Mappings);
	}
}
