/*
 * Holds process-wide flags for stop requests and database availability; the volatile fields let
 * other threads read them without locks.
 */
namespace ixvobex
{
	/// <summary>
	/// Утилиты глобального состояния приложения
	/// </summary>
	class RCAppStater
	{
		public RCAppStater()
		{
			to_stop = false;
			global_db_flag = false;
			to_stop_work = false;
		}

		/// <summary>
		/// Grows only when set_db_on switches from off to on, so a caller comparing values from
		/// is_db_active(out) can detect a reconnect. Example: on, off, on gives 2.
		/// </summary>
		protected ulong db_hash = 0;
		protected volatile bool to_stop;
		protected volatile bool global_db_flag;
		protected volatile bool to_stop_work;

		public void set_db_on()
		{
			REvent l_err = new REventTraceDisk("AppStater::SetDbON");
			// Repeated set_db_on calls while already on leave the hash unchanged.
			if (!global_db_flag) db_hash++;
			global_db_flag = true;
		}

		public void set_db_off()
		{
			global_db_flag = false;
		}

		public bool is_db_active(out ulong current_hash)
		{
			current_hash = db_hash;
			return global_db_flag;
		}

		public bool is_db_active()
		{
			return global_db_flag;
		}

		public bool is_to_stop()
		{
			return to_stop;
		}

		public bool is_to_stop_working()
		{
			return to_stop_work;
		}

		public void set_to_stop()
		{
			to_stop = true;
		}

		public void set_stop_working()
		{
			to_stop_work = true;
		}
	}
}
