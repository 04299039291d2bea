// Stand-in of UnityEngine's KeyCode for this project: only the keys the plug-in reads.
namespace UnityEngine {

	public enum KeyCode {
		Plus = 43,
		Minus = 45,
		Equals = 61,
		KeypadMinus = 269,
		KeypadPlus = 270,
	}
}
