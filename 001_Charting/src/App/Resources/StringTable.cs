/*
 * Serves a run of forty indexed string accessors, numbered 4514 through 4553. Each accessor reads
 * its own slot of StringCache and calls gar only when that slot is null, passing the same index, a
 * start offset and a length. The offsets are back to back: each one equals the previous offset
 * plus the previous length. Together the forty entries cover one continuous span from 125643 up to
 * 126049.
 */
namespace App.Resources
{
	internal partial class StringTable : object
	{
		/// <summary>
		/// Every accessor in the run has this shape, differing only in the three numbers, and the
		/// index argument to gar always repeats the cache index of the same method.
		/// </summary>
		public static string StringAt4514()
		{
			// The run starts at offset 125643 with length 30, so the next entry, 4515, begins at
			// 125643 + 30 = 125673.
			return StringCache[4514] ?? gar(4514, 125643, 30);
		}

		public static string StringAt4515()
		{
			return StringCache[4515] ?? gar(4515, 125673, 16);
		}

		public static string StringAt4516()
		{
			// At 65 this is the longest span in the run, and 125689 + 65 = 125754 gives the start
			// used by 4517.
			return StringCache[4516] ?? gar(4516, 125689, 65);
		}

		public static string StringAt4517()
		{
			return StringCache[4517] ?? gar(4517, 125754, 32);
		}

		public static string StringAt4518()
		{
			return StringCache[4518] ?? gar(4518, 125786, 13);
		}

		public static string StringAt4519()
		{
			return StringCache[4519] ?? gar(4519, 125799, 11);
		}

		public static string StringAt4520()
		{
			return StringCache[4520] ?? gar(4520, 125810, 13);
		}

		public static string StringAt4521()
		{
			return StringCache[4521] ?? gar(4521, 125823, 5);
		}

		public static string StringAt4522()
		{
			return StringCache[4522] ?? gar(4522, 125828, 29);
		}

		public static string StringAt4523()
		{
			// Several two-character spans sit side by side here: 125857 + 2 = 125859 for 4524,
			// then 125859 + 2 = 125861 for 4525.
			return StringCache[4523] ?? gar(4523, 125857, 2);
		}

		public static string StringAt4524()
		{
			return StringCache[4524] ?? gar(4524, 125859, 2);
		}

		public static string StringAt4525()
		{
			return StringCache[4525] ?? gar(4525, 125861, 7);
		}

		public static string StringAt4526()
		{
			return StringCache[4526] ?? gar(4526, 125868, 8);
		}

		public static string StringAt4527()
		{
			return StringCache[4527] ?? gar(4527, 125876, 4);
		}

		public static string StringAt4528()
		{
			return StringCache[4528] ?? gar(4528, 125880, 4);
		}

		public static string StringAt4529()
		{
			return StringCache[4529] ?? gar(4529, 125884, 4);
		}

		public static string StringAt4530()
		{
			return StringCache[4530] ?? gar(4530, 125888, 3);
		}

		public static string StringAt4531()
		{
			return StringCache[4531] ?? gar(4531, 125891, 3);
		}

		public static string StringAt4532()
		{
			return StringCache[4532] ?? gar(4532, 125894, 5);
		}

		public static string StringAt4533()
		{
			return StringCache[4533] ?? gar(4533, 125899, 2);
		}

		public static string StringAt4534()
		{
			return StringCache[4534] ?? gar(4534, 125901, 9);
		}

		public static string StringAt4535()
		{
			return StringCache[4535] ?? gar(4535, 125910, 11);
		}

		public static string StringAt4536()
		{
			return StringCache[4536] ?? gar(4536, 125921, 9);
		}

		public static string StringAt4537()
		{
			return StringCache[4537] ?? gar(4537, 125930, 6);
		}

		public static string StringAt4538()
		{
			return StringCache[4538] ?? gar(4538, 125936, 9);
		}

		/// <summary>
		/// Length 16 takes this entry from 125945 to 125961, which is exactly where 4540 begins.
		/// </summary>
		public static string StringAt4539()
		{
			return StringCache[4539] ?? gar(4539, 125945, 16);
		}

		public static string StringAt4540()
		{
			return StringCache[4540] ?? gar(4540, 125961, 15);
		}

		public static string StringAt4541()
		{
			return StringCache[4541] ?? gar(4541, 125976, 12);
		}

		public static string StringAt4542()
		{
			return StringCache[4542] ?? gar(4542, 125988, 6);
		}

		public static string StringAt4543()
		{
			return StringCache[4543] ?? gar(4543, 125994, 7);
		}

		public static string StringAt4544()
		{
			return StringCache[4544] ?? gar(4544, 126001, 6);
		}

		public static string StringAt4545()
		{
			return StringCache[4545] ?? gar(4545, 126007, 8);
		}

		public static string StringAt4546()
		{
			return StringCache[4546] ?? gar(4546, 126015, 6);
		}

		public static string StringAt4547()
		{
			return StringCache[4547] ?? gar(4547, 126021, 4);
		}

		public static string StringAt4548()
		{
			return StringCache[4548] ?? gar(4548, 126025, 6);
		}

		public static string StringAt4549()
		{
			return StringCache[4549] ?? gar(4549, 126031, 6);
		}

		public static string StringAt4550()
		{
			return StringCache[4550] ?? gar(4550, 126037, 4);
		}

		public static string StringAt4551()
		{
			return StringCache[4551] ?? gar(4551, 126041, 2);
		}

		public static string StringAt4552()
		{
			return StringCache[4552] ?? gar(4552, 126043, 3);
		}

		public static string StringAt4553()
		{
			// As the last entry, it ends the span at 126046 + 3 = 126049. The spans stay
			// contiguous only if any entry placed after it starts at that offset.
			return StringCache[4553] ?? gar(4553, 126046, 3);
		}
	}
}
