// Stand-in for the assembly comparison tool: the differences between the public and protected
// signatures of two versions of an assembly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CompareAssemblies
{
	/// <summary>
	/// The two assemblies compared and the signatures that differ between them.
	/// </summary>
	public class DiffSet
	{
		private const BindingFlags AllDeclared = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		private Assembly _oldAssembly;
		private Assembly _newAssembly;
		private List<SignatureDiff> _differences = new List<SignatureDiff>();
		private HashSet<string> _changedTypes = new HashSet<string>();

		internal DiffSet(Assembly oldAssembly, Assembly newAssembly)
		{
			_oldAssembly = oldAssembly;
			_newAssembly = newAssembly;

			Dictionary<string, Type> oldTypes = oldAssembly.GetTypes().Where(IsVisible).ToDictionary(TypeName);
			Dictionary<string, Type> newTypes = newAssembly.GetTypes().Where(IsVisible).ToDictionary(TypeName);
			foreach (string name in oldTypes.Keys.Union(newTypes.Keys).OrderBy(n => n, StringComparer.Ordinal))
			{
				Type oldType;
				Type newType;
				oldTypes.TryGetValue(name, out oldType);
				newTypes.TryGetValue(name, out newType);
				string oldName = oldType == null ? null : name;
				string newName = newType == null ? null : name;

				string oldSignature = oldType == null ? null : TypeSignature(oldType);
				string newSignature = newType == null ? null : TypeSignature(newType);
				if (oldSignature != newSignature)
				{
					_changedTypes.Add(name);
					_differences.Add(new SignatureDiff(oldName, newName, oldSignature, newSignature, true));
				}

				List<string> oldMembers = MemberSignatures(oldType);
				List<string> newMembers = MemberSignatures(newType);
				foreach (string removed in oldMembers.Except(newMembers))
					_differences.Add(new SignatureDiff(oldName, newName, removed, null, false));
				foreach (string added in newMembers.Except(oldMembers))
					_differences.Add(new SignatureDiff(oldName, newName, null, added, false));
			}
		}

		/// <summary>
		/// The old version of the assembly.
		/// </summary>
		public Assembly OldAssembly
		{
			get { return _oldAssembly; }
		}

		/// <summary>
		/// The new version of the assembly.
		/// </summary>
		public Assembly NewAssembly
		{
			get { return _newAssembly; }
		}

		/// <summary>
		/// The differences: additions when showAdded is set, removals when showRemoved is set; a
		/// changed type signature counts as both.
		/// </summary>
		public IEnumerable<SignatureDiff> Differences(bool showAdded, bool showRemoved)
		{
			return _differences.Where(d => (showAdded && d.NewSignature != null) || (showRemoved && d.OldSignature != null));
		}

		/// <summary>
		/// True for a type whose own signature differs or that exists in one version only.
		/// </summary>
		public bool IsTypeChanged(string typeName)
		{
			return typeName != null && _changedTypes.Contains(typeName);
		}

		private static bool IsVisible(Type type)
		{
			if (type.IsNested)
				return (type.IsNestedPublic || type.IsNestedFamily || type.IsNestedFamORAssem) && IsVisible(type.DeclaringType);
			return type.IsPublic;
		}

		private static bool IsVisible(MethodBase method)
		{
			return method != null && (method.IsPublic || method.IsFamily || method.IsFamilyOrAssembly);
		}

		private static string Visibility(bool isPublic)
		{
			return isPublic ? "public " : "protected ";
		}

		private static string TypeName(Type type)
		{
			if (type.IsGenericParameter)
				return type.Name;
			if (type.IsArray)
				return TypeName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
			if (type.IsByRef)
				return TypeName(type.GetElementType()) + "&";
			if (type.IsPointer)
				return TypeName(type.GetElementType()) + "*";
			if (type.IsGenericType && !type.IsGenericTypeDefinition)
				return TypeName(type.GetGenericTypeDefinition()) + "<" + string.Join(", ", type.GetGenericArguments().Select(TypeName)) + ">";
			if (type.IsNested)
				return TypeName(type.DeclaringType) + "+" + type.Name;
			return string.IsNullOrEmpty(type.Namespace) ? type.Name : type.Namespace + "." + type.Name;
		}

		private static string TypeSignature(Type type)
		{
			string kind;
			List<string> bases = new List<string>();
			if (type.IsInterface)
				kind = "interface ";
			else if (type.IsEnum)
				kind = "enum ";
			else if (type.IsValueType)
				kind = "struct ";
			else if (type.BaseType != null && type.BaseType.FullName == "System.MulticastDelegate")
				kind = "delegate ";
			else
			{
				kind = type.IsAbstract && type.IsSealed ? "static class " : type.IsAbstract ? "abstract class " : type.IsSealed ? "sealed class " : "class ";
				if (type.BaseType != null && type.BaseType.FullName != "System.Object")
					bases.Add(TypeName(type.BaseType));
			}
			if (!type.IsEnum && kind != "delegate ")
				bases.AddRange(type.GetInterfaces().Where(IsVisible).Select(TypeName).OrderBy(n => n, StringComparer.Ordinal));

			string signature = Visibility(type.IsPublic || type.IsNestedPublic) + kind + TypeName(type);
			return bases.Count == 0 ? signature : signature + " : " + string.Join(", ", bases);
		}

		private static string Parameters(ParameterInfo[] parameters)
		{
			return string.Join(", ", parameters.Select(p => TypeName(p.ParameterType)));
		}

		private static List<string> MemberSignatures(Type type)
		{
			List<string> signatures = new List<string>();
			if (type == null)
				return signatures;

			string owner = TypeName(type) + ".";
			foreach (MemberInfo member in type.GetMembers(AllDeclared))
			{
				FieldInfo field = member as FieldInfo;
				MethodBase method = member as MethodBase;
				PropertyInfo property = member as PropertyInfo;
				EventInfo eventInfo = member as EventInfo;
				if (field != null && !field.IsSpecialName && (field.IsPublic || field.IsFamily || field.IsFamilyOrAssembly))
				{
					signatures.Add(Visibility(field.IsPublic) + (field.IsStatic ? "static " : "") + "field " + TypeName(field.FieldType) + " " + owner + field.Name);
				}
				else if (method is ConstructorInfo && IsVisible(method))
				{
					signatures.Add(Visibility(method.IsPublic) + (method.IsStatic ? "static " : "") + "constructor " + TypeName(type) + "(" + Parameters(method.GetParameters()) + ")");
				}
				else if (method != null && !method.IsSpecialName && IsVisible(method))
				{
					signatures.Add(Visibility(method.IsPublic) + (method.IsStatic ? "static " : "") + "method " + TypeName(((MethodInfo)method).ReturnType) + " " + owner + method.Name + "(" + Parameters(method.GetParameters()) + ")");
				}
				else if (property != null)
				{
					MethodInfo getter = property.GetGetMethod(true);
					MethodInfo setter = property.GetSetMethod(true);
					if (!IsVisible(getter) && !IsVisible(setter))
						continue;
					bool isPublic = (getter != null && getter.IsPublic) || (setter != null && setter.IsPublic);
					string indexes = property.GetIndexParameters().Length == 0 ? "" : "[" + Parameters(property.GetIndexParameters()) + "]";
					string accessors = (IsVisible(getter) ? (isPublic && !getter.IsPublic ? "protected get; " : "get; ") : "")
						+ (IsVisible(setter) ? (isPublic && !setter.IsPublic ? "protected set; " : "set; ") : "");
					bool isStatic = (getter ?? setter).IsStatic;
					signatures.Add(Visibility(isPublic) + (isStatic ? "static " : "") + "property " + TypeName(property.PropertyType) + " " + owner + property.Name + indexes + " { " + accessors + "}");
				}
				else if (eventInfo != null && IsVisible(eventInfo.GetAddMethod(true)))
				{
					MethodInfo adder = eventInfo.GetAddMethod(true);
					signatures.Add(Visibility(adder.IsPublic) + (adder.IsStatic ? "static " : "") + "event " + TypeName(eventInfo.EventHandlerType) + " " + owner + eventInfo.Name);
				}
			}
			signatures.Sort(StringComparer.Ordinal);
			return signatures;
		}
	}
}
