// Stand-in for Mono.Android's Java.Lang: the base of the Android objects and Java strings.
using System;

namespace Java.Lang {
	public class Object : IDisposable {
		public void Dispose() {
		}
	}

	public interface ICharSequence {
	}

	public class String : Object, ICharSequence {
		readonly string text;

		public String(string text) {
			this.text = text;
		}

		public override string ToString() {
			return text;
		}
	}
}
