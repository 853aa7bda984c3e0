/*
 * Change listeners get old and new values; observables add or remove them.
 */
using UnityEngine;

namespace MBT {
	public delegate void ChangeListener<T>(T oldValue, T newValue);
	
	public interface Observable<T> {
		void AddListener(ChangeListener<T> listener);
		void RemoveListener(ChangeListener<T> listener);
	}

}
