/*
 * Declares a contract with one parameterless void method, BecameVisible.
 */
namespace RallaBex.Droid {
	internal interface IFragmentVisible {
		void BecameVisible();
	}
}
