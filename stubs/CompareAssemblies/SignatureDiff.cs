// Stand-in for the assembly comparison tool: one signature that differs between two versions.
namespace CompareAssemblies
{
	/// <summary>
	/// A signature found on one side only, or a type signature that differs between the sides.
	/// </summary>
	public class SignatureDiff
	{
		private string _oldType;
		private string _newType;
		private string _oldSignature;
		private string _newSignature;
		private bool _isTypeSignature;

		internal SignatureDiff(string oldType, string newType, string oldSignature, string newSignature, bool isTypeSignature)
		{
			_oldType = oldType;
			_newType = newType;
			_oldSignature = oldSignature;
			_newSignature = newSignature;
			_isTypeSignature = isTypeSignature;
		}

		/// <summary>
		/// The full name of the type in the old version, null when the old version lacks it.
		/// </summary>
		public string OldType
		{
			get { return _oldType; }
		}

		/// <summary>
		/// The full name of the type in the new version, null when the new version lacks it.
		/// </summary>
		public string NewType
		{
			get { return _newType; }
		}

		/// <summary>
		/// The signature in the old version, null for an addition.
		/// </summary>
		public string OldSignature
		{
			get { return _oldSignature; }
		}

		/// <summary>
		/// The signature in the new version, null for a removal.
		/// </summary>
		public string NewSignature
		{
			get { return _newSignature; }
		}

		/// <summary>
		/// True when the signature is the type's own, not one of its members'.
		/// </summary>
		public bool IsTypeSignature
		{
			get { return _isTypeSignature; }
		}

		/// <summary>
		/// The difference on one line.
		/// </summary>
		public override string ToString()
		{
			if (_oldSignature == null)
				return "Added: " + _newSignature;
			if (_newSignature == null)
				return "Removed: " + _oldSignature;
			return "Changed: " + _oldSignature + " => " + _newSignature;
		}
	}
}
