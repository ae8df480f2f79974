using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using YamlDotNet.Serialization;

namespace OdinHorse;

/// <summary>
/// Reads the mount seats file: a YAML map from a mount's prefab name (or a part of it) to that seat's
/// values, keyed by MountSeat's field names.
/// </summary>
internal static class MountSeatsFile
{
	internal static Dictionary<string, MountedAttacks.MountSeat> Parse(string yml)
	{
		Dictionary<string, MountedAttacks.MountSeat> seats = [];
		// An empty text deserializes to null: no seats.
		Dictionary<string, Dictionary<string, string>>? file = new Deserializer().Deserialize<Dictionary<string, Dictionary<string, string>>>(yml);
		foreach (KeyValuePair<string, Dictionary<string, string>> entry in file ?? [])
		{
			MountedAttacks.MountSeat seat = new(entry.Key);
			foreach (KeyValuePair<string, string> value in entry.Value ?? [])
			{
				// The name and hash come from the entry's key, so only the value fields can be set.
				FieldInfo? field = typeof(MountedAttacks.MountSeat).GetField(value.Key);
				if (field == null || field.IsInitOnly)
				{
					throw new FormatException($"Seat '{entry.Key}': unknown key '{value.Key}'.");
				}

				field.SetValue(seat, Convert.ChangeType(value.Value, field.FieldType, CultureInfo.InvariantCulture));
			}

			seats[entry.Key] = seat;
		}

		return seats;
	}
}
