using System.Collections.Generic;
using System.Linq;

namespace Dali.DcaApp
{
	/// <summary>
	/// A DALI group; its ECGs are the planned ECGs whose Group is this one.
	/// </summary>
	public class Group : ControllerItem
	{
		private readonly IList<ECG> mAllEcgs;

		public Group(int theIndex, IList<ECG> theAllEcgs) : base(theIndex)
		{
			mAllEcgs = theAllEcgs;
		}

		/// <summary>
		/// A fresh list each time, so a caller may change memberships while iterating it.
		/// </summary>
		public List<ECG> ECGs
		{
			get
			{
				return mAllEcgs.Where(theEcg => theEcg.Group == this).ToList();
			}
		}

		public void AddECG(ECG theEcg)
		{
			theEcg.Group = this;
		}

		internal void NotifyEcgsChanged()
		{
			NotifyPropertyChanged(nameof(ECGs));
		}

		public override string ToString()
		{
			return "Group " + (Index + 1);
		}
	}
}
