/*
 * Builds a delegate that clears the boolean suppressUntilReleased flag on every buffer struct
 * inside the buttonBuffers struct field of a T instance. Reflection checks the layout first and
 * throws InvalidOperationException if it doesn't match, so a bad layout fails when the delegate is
 * created rather than when it is called. The emitted IL writes through field addresses, so the
 * nested value-type fields change inside the instance itself.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace CommandQueueRemastered.Core {
public static class ButtonBufferAccess {
	public static Action<T> CreateReleaseAction<T>() where T : class {
		FieldInfo buttonBuffers = typeof(T).GetField("buttonBuffers",
			BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
		if (buttonBuffers == null || !buttonBuffers.FieldType.IsValueType)
			throw new InvalidOperationException("Unsupported gameplay buttonBuffers layout.");
		FieldInfo[] buffers = buttonBuffers.FieldType.GetFields(
			BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
		if (buffers.Length == 0)
			throw new InvalidOperationException("No gameplay button buffers found.");

		// The method is owned by T and uses skipVisibility, so the IL can read and write T's
		// non-public fields without access checks.
		DynamicMethod method = new DynamicMethod(
			"ReleaseGameplayButtonSuppression",
			typeof(void),
			new[] { typeof(T) },
			typeof(T),
			skipVisibility: true);
		ILGenerator code = method.GetILGenerator();
		// Each field of the buttonBuffers struct must be a struct with a bool
		// suppressUntilReleased. A single mismatch stops the whole build.
		foreach (FieldInfo buffer in buffers) {
			FieldInfo release = buffer.FieldType.GetField(
				"suppressUntilReleased",
				BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			if (!buffer.FieldType.IsValueType || release == null || release.FieldType != typeof(bool))
				throw new InvalidOperationException("Unsupported gameplay buffer: " + buffer.Name);
			// Ldflda is used twice because both levels are value types. Ldfld would push copies,
			// and the Stfld of false would be lost on the copy.
			code.Emit(OpCodes.Ldarg_0);
			code.Emit(OpCodes.Ldflda, buttonBuffers);
			code.Emit(OpCodes.Ldflda, buffer);
			code.Emit(OpCodes.Ldc_I4_0);
			code.Emit(OpCodes.Stfld, release);
		}
		code.Emit(OpCodes.Ret);
		return (Action<T>)method.CreateDelegate(typeof(Action<T>));
	}
}
}
