namespace LanlaZa.ShadeMeasurement
{
	/// <summary>
	/// The properties of a VitaShadeMeasurement whose change it reports.
	/// </summary>
	public enum VitaShadeMeasurementField
	{
		IsMain,
		Visible,
		Position,
		Shades
	}
}
