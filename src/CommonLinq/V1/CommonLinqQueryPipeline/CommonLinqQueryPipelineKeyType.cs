/*
 * Generates a sealed runtime class whose public get/set properties come from a list of (name,
 * type) pairs, so instances can serve as composite keys. Create gives each type a unique name,
 * adds one private backing field and accessor pair per entry through AddProperty, then emits
 * GetHashCode and Equals overrides over those same fields in list order. Two instances are equal
 * when every field matches under EqualityComparer<T>.Default, and their hash is built from
 * HashCode.Combine over the same values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Synthesizes a sealed class at runtime with settable properties and structural
/// equality/hashing over their values, for use as a composite key.
/// </summary>
internal static class CommonLinqQueryPipelineKeyType
{
	/// <summary>
	/// A Run-only dynamic assembly is not collectible, so every generated type stays loaded for the
	/// life of the process.
	/// </summary>
	private static readonly ModuleBuilder Module = AssemblyBuilder
		.DefineDynamicAssembly(new AssemblyName("BBCommonLinqQueryPipelineKeyTypes"), AssemblyBuilderAccess.Run)
		.DefineDynamicModule("Keys");

	private static int _counter;

	public static Type Create(IReadOnlyList<(string Name, Type Type)> properties)
	{
		// Interlocked.Increment gives each concurrent caller its own name (Key1, Key2, ...),
		// because a module rejects duplicate type names.
		var typeBuilder = Module.DefineType(
			name: $"Key{Interlocked.Increment(ref _counter)}",
			attr: TypeAttributes.Public | TypeAttributes.Sealed);

		// The list order of the fields decides both the hash argument order and the equality check
		// order.
		var fields = new List<FieldInfo>(properties.Count);
		foreach (var (name, type) in properties)
		{
			fields.Add(AddProperty(typeBuilder, name, type));
		}

		EmitGetHashCode(typeBuilder, fields);
		EmitEquals(typeBuilder, fields);

		// No constructor is defined, so CreateType supplies a public parameterless one, which
		// callers need before they can set properties.
		return typeBuilder.CreateType();
	}

	private static FieldBuilder AddProperty(TypeBuilder typeBuilder, string name, Type type)
	{
		// The backing field takes the property name with a leading underscore.
		var field = typeBuilder.DefineField("_" + name, type, FieldAttributes.Private);
		var property = typeBuilder.DefineProperty(name, PropertyAttributes.HasDefault, type, null);

		var getter = typeBuilder.DefineMethod(
			"get_" + name,
			MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
			type,
			Type.EmptyTypes);
		var gen = getter.GetILGenerator();
		gen.Emit(OpCodes.Ldarg_0);
		gen.Emit(OpCodes.Ldfld, field);
		gen.Emit(OpCodes.Ret);

		var setter = typeBuilder.DefineMethod(
			"set_" + name,
			MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
			null,
			[type]);
		var setGen = setter.GetILGenerator();
		setGen.Emit(OpCodes.Ldarg_0);
		setGen.Emit(OpCodes.Ldarg_1);
		setGen.Emit(OpCodes.Stfld, field);
		setGen.Emit(OpCodes.Ret);

		property.SetGetMethod(getter);
		property.SetSetMethod(setter);
		return field;
	}

	private static void EmitGetHashCode(TypeBuilder typeBuilder, IReadOnlyList<FieldInfo> fields)
	{
		var method = typeBuilder.DefineMethod(
			"GetHashCode",
			MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig,
			typeof(int),
			Type.EmptyTypes);

		var gen = method.GetILGenerator();
		// All field values are pushed first, in order, and become the arguments of the Combine
		// call emitted below.
		foreach (var field in fields)
		{
			gen.Emit(OpCodes.Ldarg_0);
			gen.Emit(OpCodes.Ldfld, field);
		}

		var combine = typeof(HashCode).GetMethods(BindingFlags.Public | BindingFlags.Static)
			.FirstOrDefault(m => m.Name == "Combine" && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == fields.Count && m.GetParameters().Length == fields.Count);
		// Combine only exists for one to eight arguments; with no fields the hash is 0, and more than
		// eight are folded two at a time from the last value back.
		if (combine is null)
		{
			var pair = typeof(HashCode).GetMethods(BindingFlags.Public | BindingFlags.Static)
				.First(static m => m.Name == "Combine" && m.GetGenericArguments().Length == 2);
			if (fields.Count == 0)
				gen.Emit(OpCodes.Ldc_I4_0);
			// With nine fields f0..f8 this loop runs i = 7 down to 0 and calls Combine<T7,T8>
			// first, then Combine<T6,int>, and so on, which produces Combine(f0, Combine(f1, ...
			// Combine(f7, f8))).
			for (var i = fields.Count - 2; i >= 0; i--)
				gen.Emit(OpCodes.Call, pair.MakeGenericMethod(fields[i].FieldType, i == fields.Count - 2 ? fields[^1].FieldType : typeof(int)));
		}
		else
		{
			// Three fields of type int, string and DateTime, for example, call
			// Combine<int,string,DateTime>.
			gen.Emit(OpCodes.Call, combine.MakeGenericMethod([.. fields.Select(static f => f.FieldType)]));
		}
		gen.Emit(OpCodes.Ret);

		// The emitted methods override object's virtual methods, so dictionaries and GroupBy use
		// them.
		typeBuilder.DefineMethodOverride(method, typeof(object).GetMethod("GetHashCode")!);
	}

	private static void EmitEquals(TypeBuilder typeBuilder, IReadOnlyList<FieldInfo> fields)
	{
		var method = typeBuilder.DefineMethod(
			"Equals",
			MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig,
			typeof(bool),
			[typeof(object)]);

		var gen = method.GetILGenerator();
		var other = gen.DeclareLocal(typeBuilder);
		var notEqual = gen.DefineLabel();

		gen.Emit(OpCodes.Ldarg_1);
		// Isinst yields null both for a null argument and for any other type, and either case
		// returns false.
		gen.Emit(OpCodes.Isinst, typeBuilder);
		gen.Emit(OpCodes.Stloc, other);

		gen.Emit(OpCodes.Ldloc, other);
		gen.Emit(OpCodes.Brfalse, notEqual);

		// Each field is compared with EqualityComparer<T>.Default, and the first mismatch jumps to
		// notEqual. With no fields, any two instances of the type are equal.
		foreach (var field in fields)
		{
			var comparerType = typeof(EqualityComparer<>).MakeGenericType(field.FieldType);

			gen.Emit(OpCodes.Call, comparerType.GetProperty(nameof(EqualityComparer<>.Default))!.GetMethod!);
			gen.Emit(OpCodes.Ldarg_0);
			gen.Emit(OpCodes.Ldfld, field);
			gen.Emit(OpCodes.Ldloc, other);
			gen.Emit(OpCodes.Ldfld, field);
			gen.Emit(OpCodes.Callvirt, comparerType.GetMethod("Equals", [field.FieldType, field.FieldType])!);
			gen.Emit(OpCodes.Brfalse, notEqual);
		}

		// This point is reached only after every field has matched.
		gen.Emit(OpCodes.Ldc_I4_1);
		gen.Emit(OpCodes.Ret);

		gen.MarkLabel(notEqual);
		gen.Emit(OpCodes.Ldc_I4_0);
		gen.Emit(OpCodes.Ret);

		typeBuilder.DefineMethodOverride(
			method,
			typeof(object).GetMethods().FirstOrDefault(f => f.Name == "Equals" && f.GetParameters().Length == 1)!);
	}
}
