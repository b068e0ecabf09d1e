/*
 * Wraps C# delegates as X# Codeblock objects, so the library can hand them to runtime functions
 * such as AScan, ASort and Eval. ToString returns the stored source text instead of compiled text.
 * CodeBlock takes one argument, CodeBlock2 none and SortBlock two. RddSymbols holds symbol
 * constants that the bServer classes share.
 */
#pragma warning disable 1591
using System;
using XSharp;

// Code blocks made from Func delegates, each keeping its X# source text.
internal sealed class CodeBlock : Codeblock
{
	private readonly Func<__Usual, __Usual> body;
	private readonly string source;

	internal CodeBlock(Func<__Usual, __Usual> body, string source) : base(1)
	{
		this.body = body;
		this.source = source;
	}

	public override __Usual Eval(params __Usual[] args)
	{
		// A null or empty argument array gives the delegate NIL, and any arguments after the first
		// are ignored.
		return body(args != null && args.Length > 0 ? args[0] : __Usual._NIL);
	}

	public override string ToString()
	{
		return source;
	}
}

internal sealed class CodeBlock2 : Codeblock
{
	private readonly Func<__Usual> body;
	private readonly string source;

	internal CodeBlock2(Func<__Usual> body, string source) : base(0)
	{
		this.body = body;
		this.source = source;
	}

	public override __Usual Eval(params __Usual[] args)
	{
		// Any arguments passed are ignored, because the body takes none.
		return body();
	}

	public override string ToString()
	{
		return source;
	}
}

internal sealed class SortBlock : Codeblock
{
	private readonly Func<__Usual, __Usual, __Usual> body;
	private readonly string source;

	internal SortBlock(Func<__Usual, __Usual, __Usual> body, string source) : base(2)
	{
		this.body = body;
		this.source = source;
	}

	public override __Usual Eval(params __Usual[] args)
	{
		// Missing arguments become NIL, so when ASort passes two elements, the delegate receives
		// them as x and y in that order.
		int nArgs = args == null ? 0 : args.Length;
		return body(nArgs >= 1 ? args[0] : __Usual._NIL, nArgs >= 2 ? args[1] : __Usual._NIL);
	}

	public override string ToString()
	{
		return source;
	}
}

/// <summary>
/// Created once and reused; for example, every __Move passes _synchronize to __UpdateRelations.
/// </summary>
internal static class RddSymbols
{
	internal static readonly __Symbol _synchronize = new __Symbol("SYNCHRONIZE");
	internal static readonly __Symbol _filespec = new __Symbol("FILESPEC");
	internal static readonly __Symbol _eval = new __Symbol("EVAL");
	internal static readonly __Symbol ___eval = new __Symbol("__EVAL");
	internal static readonly __Symbol _update = new __Symbol("UPDATE");
	internal static readonly __Symbol _create = new __Symbol("CREATE");
	internal static readonly __Symbol _bvirtualdatasource = new __Symbol("BVIRTUALDATASOURCE");
	internal static readonly __Symbol _error = new __Symbol("ERROR");
	internal static readonly __Symbol _unknown = new __Symbol("UNKNOWN");
	internal static readonly __Symbol _gobottom = new __Symbol("GOBOTTOM");
	internal static readonly __Symbol _goto = new __Symbol("GOTO");
	internal static readonly __Symbol _gotop = new __Symbol("GOTOP");
	internal static readonly __Symbol _skip = new __Symbol("SKIP");
	internal static readonly __Symbol _notify = new __Symbol("NOTIFY");
}
