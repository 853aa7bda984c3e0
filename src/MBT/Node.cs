using Newtonsoft.Json;
using UnityEngine;

namespace MBT {
	public interface IMonoBehaviourTreeTickListener {
		// This function is called when the behaviour tree is ticked.
		void OnBehaviourTreeTick();
	}
	
	/// <summary>
	/// IsPlayerVisible listens for visibility changes only when this is not None.
	/// </summary>
	public enum Abort {
		None,
		Self,
		LowerPriority,
		Both
	}
	
	public enum VarRefMode {
		EnableConstant,
		DisableConstant
	}
	
	public enum Status {
		Success,
		Failure,
		Running,
		Ready
	}
}
