// A phone in its own load context: the app, the Android stand-in and their libraries are loaded afresh, as a new
// process on a phone would load them, so no static state is carried from one start of the app to the next (tests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace Device
{
	public sealed class IsolatedPhone : IDisposable
	{
		readonly object phone;
		readonly Type type;

		public IsolatedPhone(string dataFolder = null, IDictionary<string, string> strings = null)
		{
			var context = new ProcessContext();
			type = context.LoadFromAssemblyPath(typeof(Phone).Assembly.Location).GetType(typeof(Phone).FullName);
			using (context.EnterContextualReflection())
				phone = Activator.CreateInstance(type, dataFolder, strings);
		}

		public string Start() => (string)type.GetMethod(nameof(Phone.Start)).Invoke(phone, null);

		public string Do(string command) => (string)type.GetMethod(nameof(Phone.Do)).Invoke(phone, new object[] { command });

		public void Dispose() => type.GetMethod(nameof(Phone.Dispose)).Invoke(phone, null);

		sealed class ProcessContext : AssemblyLoadContext
		{
			protected override Assembly Load(AssemblyName name)
			{
				var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
				// A null result loads the assembly from the default context and shares it, statics
				// included, unlike a new process.
				return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
			}
		}
	}
}
