// Stand-in for the NuGet package System.Threading.Tasks.Extensions (assembly version 4.2.4.0,
// as shipped in lib/net462 of package 4.6.3, which linq2db 6.6.0 restores for net48).
//
// Why: Mono 6.8 (Debian) has a known defect, mono/mono issue 20996: its mscorlib already defines
// ValueTask<T> and friends, while the package's dll defines its own copies. linq2db 6 then fails on
// first use with "Expression of type ValueTask`1[DbTransaction] cannot be used for parameter of type
// ValueTask`1[DbTransaction]". This facade has no code: it forwards each type to Mono's mscorlib,
// so there is one ValueTask<T> only. Facade.targets compiles it with mcs and writes it over the
// package's dll in the output folder. Not for use on .NET Framework on Windows.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;

[assembly: AssemblyVersion("4.2.4.0")]

[assembly: TypeForwardedTo(typeof(ValueTask))]
[assembly: TypeForwardedTo(typeof(ValueTask<>))]
[assembly: TypeForwardedTo(typeof(AsyncMethodBuilderAttribute))]
[assembly: TypeForwardedTo(typeof(AsyncValueTaskMethodBuilder))]
[assembly: TypeForwardedTo(typeof(AsyncValueTaskMethodBuilder<>))]
[assembly: TypeForwardedTo(typeof(ConfiguredValueTaskAwaitable))]
[assembly: TypeForwardedTo(typeof(ConfiguredValueTaskAwaitable<>))]
[assembly: TypeForwardedTo(typeof(ValueTaskAwaiter))]
[assembly: TypeForwardedTo(typeof(ValueTaskAwaiter<>))]
[assembly: TypeForwardedTo(typeof(IValueTaskSource))]
[assembly: TypeForwardedTo(typeof(IValueTaskSource<>))]
[assembly: TypeForwardedTo(typeof(ValueTaskSourceStatus))]
[assembly: TypeForwardedTo(typeof(ValueTaskSourceOnCompletedFlags))]
