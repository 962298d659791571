/*
 * Stand-in for the maker's licence library PIDCore, which cannot be had. It finds no licence:
 * the status is NOT_EXIST and nothing is valid, and WriteLic refuses every key. Only the members
 * that the program calls are here.
 */
namespace PIDCore
{
	public enum LIC_STATUS
	{
		VALID,
		NOT_EXIST,
		EXPIRED,
		INVALID_MACHINE,
		INVALID_USER,
		INVALID_KEY,
		NOT_REGIST
	}

	public class PIDValues
	{
		public LIC_STATUS LicenceStatus = LIC_STATUS.NOT_EXIST;
		public bool IsValid = false;
		public int Edition = 0;

		public void ResetPIDValues()
		{
			LicenceStatus = LIC_STATUS.NOT_EXIST;
			IsValid = false;
			Edition = 0;
		}
	}

	public class GlobalPIDValues
	{
		public static PIDValues pidValues = new PIDValues();
	}

	public class PIDCore
	{
		/// <summary>
		/// No key is accepted by the stand-in.
		/// </summary>
		public static LIC_STATUS WriteLic(string key)
		{
			return LIC_STATUS.INVALID_KEY;
		}

		/// <summary>
		/// There is never a licence file to delete.
		/// </summary>
		public static bool DeleteLic()
		{
			return false;
		}
	}
}
