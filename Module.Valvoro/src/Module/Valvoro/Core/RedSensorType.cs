/*
 * Two enumerations naming sensor types and subtypes, numbered from zero in declaration order.
 */
namespace Module.Valvoro.Core
{
	public enum RedSensorType
	{
		RLS,
		PIE
	}

	public enum RedSensorSubType
	{
		REC,
		SIP,
		FD,
		RBM,
		TAMP
	}
}
