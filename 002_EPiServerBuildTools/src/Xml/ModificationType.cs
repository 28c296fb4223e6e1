namespace EPiServer.Build.Tools.Xml
{
	/// <summary>
	/// The available modification types
	/// </summary>
	public enum ModificationType
    {
        /// <summary>
        /// Adds a new or several nodes
        /// </summary>
        Add,
        /// <summary>
        /// Removes a node or several nodes or the value of an attribute on a node
        /// </summary>
        Remove,
        /// <summary>
        /// Sets the value of an attribute on a node
        /// Ex: <set path="...." attributeName="allowInfo" attributeValue="true"/>
        /// </summary>
        SetAttribute,
		/// <summary>
		/// Clears the value of an attribute on a node
		/// </summary>
		ClearAttribute,
        /// <summary>
        /// Inserts a comment into the document
        /// </summary>
        Comment,
		/// <summary>
		/// Replaces the value or attribute of one node with the value or attribute of another node
		/// </summary>
		ReplaceValue,
		/// <summary>
		/// Replaces an attribute value on a node with another attribute value from the same node
		/// </summary>
		ReplaceAttribute
	}
}
