using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// The Visual Basic form flavor: reads and writes Visual Basic designer and code files.
/// </summary>
internal sealed class VisualBasicForms : FormLanguage
{
	/// <summary>The shared instance.</summary>
	public static VisualBasicForms Instance { get; } = new();

	/// <inheritdoc />
	public override StringComparer Names => StringComparer.OrdinalIgnoreCase;

	/// <inheritdoc />
	public override bool HandlesInCode => true;

	// Emitted headers are a name comment line between two empty comment lines.
	private static readonly Regex HeaderPattern = new("'[ \\t]*\\r?\\n[ \\t]*'[ \\t]*\\w+[ \\t]*\\r?\\n[ \\t]*'", RegexOptions.CultureInvariant);

	/// <inheritdoc />
	public override bool HasHeaders(string text)
		=> HeaderPattern.IsMatch(text);

	private static CompilationUnitSyntax Parse(string text)
		=> VisualBasicSyntaxTree.ParseText(text).GetCompilationUnitRoot();

	// VB classes are case-insensitive, so names match that way too.
	private static ClassBlockSyntax? FindClass(CompilationUnitSyntax root, string? name, bool withInitializeComponent = false)
		=> root.DescendantNodes().OfType<ClassBlockSyntax>().FirstOrDefault(c => (name == null || string.Equals(c.ClassStatement.Identifier.Text, name, StringComparison.OrdinalIgnoreCase))
			&& (!withInitializeComponent || c.Members.OfType<MethodBlockSyntax>().Any(IsInitializeComponent)));

	private static bool IsInitializeComponent(MethodBlockSyntax method)
		=> string.Equals(method.SubOrFunctionStatement.Identifier.Text, "InitializeComponent", StringComparison.OrdinalIgnoreCase);

	/// <inheritdoc />
	public override FormCode? Read(string text)
	{
		// The name isn't checked; the first class with an InitializeComponent is the form.
		var klass = FindClass(Parse(text), null, true);
		if (klass == null)
			return null;

		// First can't fail, because FindClass already required InitializeComponent; for the same
		// reason Members.Last() below always has an item.
		var method = klass.Members.OfType<MethodBlockSyntax>().First(IsInitializeComponent);
		var fields = klass.Members.OfType<FieldDeclarationSyntax>()
			.SelectMany(f => f.Declarators.SelectMany(d => d.Names.Select(n =>
				new FormField(n.Identifier.Text, (d.AsClause as SimpleAsClauseSyntax)?.Type.ToString() ?? "Object", f.SpanStart, f.Span.End, f.Declarators.Count == 1 && d.Names.Count == 1)))).ToList();
		string parts = string.Concat(method.Statements.Select(s => s.ToString()));
		string? unitBase = klass.Inherits.SelectMany(i => i.Types).FirstOrDefault()?.ToString();

		return new FormCode(text, klass.ClassStatement.Identifier.Text, unitBase, fields, [.. method.Statements.Select(Statement)], method.SubOrFunctionStatement.Span.End, klass.EndClassStatement.SpanStart, klass.Members.Last().SpanStart)
		{
			// Whether the designer qualifies its members with `Me.`.
			UsesSelf = parts.Contains("Me.", StringComparison.OrdinalIgnoreCase),
			// `System.Drawing.Point` is exactly how a generator writes a name whose import
			// it can't know for sure.
			Qualified = parts.Contains("System.Drawing.", StringComparison.Ordinal)
		};
	}

	/// <inheritdoc />
	public override string? DeclaredBase(string text, string className)
	{
		var klass = FindClass(Parse(text), className);
		return klass?.Inherits.SelectMany(i => i.Types).FirstOrDefault()?.ToString();
	}

	private static FormStatement Statement(StatementSyntax statement)
	{
		int from = statement.SpanStart;
		int to = statement.Span.End;
		int whole = statement.FullSpan.Start;
		var comments = statement.GetLeadingTrivia()
			.Where(t => t.IsKind(SyntaxKind.CommentTrivia))
			.Select(t => t.ToString().TrimStart('\'').Trim()).ToList();
		var names = NamesIn(statement);
		// Only plain "=" assignments are modeled; compound ones such as "+=" become FormOther.
		if (statement is AssignmentStatementSyntax assignment && assignment.IsKind(SyntaxKind.SimpleAssignmentStatement)
			&& Target(assignment.Left) is { Count: > 0 } target)
		{
			return new FormAssignment(from, to, whole, comments, names, target, Value(assignment.Right),
				assignment.Right.SpanStart, assignment.Right.Span.End,
				(assignment.Right as ObjectCreationExpressionSyntax)?.Type.ToString());
		}

		// Only AddHandler with "AddressOf name" or "AddressOf Me.name" is modeled. The owner path
		// is every part but the last, and it is empty for the form's own events.
		if (statement is AddRemoveHandlerStatementSyntax handler && handler.IsKind(SyntaxKind.AddHandlerStatement)
			&& Target(handler.EventExpression) is { Count: > 0 } eventTarget
			&& handler.DelegateExpression is UnaryExpressionSyntax { Operand: var method }
			&& Target(method) is [var methodName])
		{
			// The delegate is just a method name (`AddressOf x`), so this is the one
			// handler shape that's fully recoverable.
			return new FormHandler(from, to, whole, comments, names,
				eventTarget[..^1], eventTarget[^1], methodName);
		}

		// `x.AddRange(New Object() {...})` passes its items as one array; otherwise each
		// argument is an item.
		if (statement is ExpressionStatementSyntax
		{
			Expression: InvocationExpressionSyntax
			{
				Expression: MemberAccessExpressionSyntax
				{
					Expression: { } receiver,
					Name: SimpleNameSyntax { Identifier.Text: "Add" or "AddRange" }
				}
			} invocation
		} && Target(receiver) is { Count: > 0 } addTarget)
		{
			// Only simple arguments count; named or omitted ones are dropped.
			var arguments = invocation.ArgumentList?.Arguments.OfType<SimpleArgumentSyntax>().ToList() ?? [];

			// A single array argument with an initializer is the array shape, and its initializer
			// span is recorded.
			if (arguments is [{ Expression: ArrayCreationExpressionSyntax { Initializer: { } list } }])
			{
				return new FormAdd(from, to, whole, comments, names, addTarget, true,
					[.. list.Initializers.Select(Item)], list.SpanStart, list.Span.End);
			}

			// With no array, both list offsets are -1.
			return new FormAdd(from, to, whole, comments, names, addTarget, false,
				[.. arguments.Select(a => Item(a.Expression))], -1, -1);
		}

		return new FormOther(from, to, whole, comments, names);
	}

	/// <summary>
	/// Only a one-part path names an item, so "Me.Button1" gives "Button1" and "a.b" gives null.
	/// </summary>
	private static FormItem Item(ExpressionSyntax expression)
		=> new(Target(expression) is [var name] ? name : null, expression.SpanStart, expression.Span.End, expression.ToString());

	private static HashSet<string> NamesIn(SyntaxNode statement)
		=> statement.DescendantNodes().OfType<IdentifierNameSyntax>()
			.Where(identifier => identifier.Parent is not MemberAccessExpressionSyntax { Expression: var receiver } || ReferenceEquals(receiver, identifier) || receiver is MeExpressionSyntax)
			.Select(identifier => identifier.Identifier.Text).ToHashSet(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// The member path an expression names, without any `Me` or `MyBase` receiver, or null
	/// when it isn't a plain path (an index or a call).
	/// </summary>
	private static List<string>? Target(ExpressionSyntax expression)
	{
		var path = new List<string>();
		while (true)
		{
			switch (expression)
			{
				// A member access with no receiver, such as ".Text" inside a With block, falls
				// through to null.
				case MemberAccessExpressionSyntax { Expression: not null } access:
					path.Insert(0, access.Name.Identifier.Text);
					expression = access.Expression;
					continue;
				// Me and MyBase are dropped from the front. A bare Me gives an empty list, which
				// callers reject with Count > 0. MyClass isn't stripped and gives null.
				case MeExpressionSyntax or MyBaseExpressionSyntax:
					return path;
				case IdentifierNameSyntax identifier:
					path.Insert(0, identifier.Identifier.Text);
					return path;
				case ParenthesizedExpressionSyntax parenthesized:
					expression = parenthesized.Expression;
					continue;
			}

			return null;
		}
	}

	// The last part of a type name, without any argument list.
	private static string SimpleName(string type) => type.Split('.').Last().Split('(')[0];

	private static DesignValue Value(ExpressionSyntax expression)
	{
		string code = expression.ToString();

		switch (expression)
		{
			case LiteralExpressionSyntax literal when literal.IsKind(SyntaxKind.StringLiteralExpression):
				return new DesignText(literal.Token.ValueText) { Source = code };
			case LiteralExpressionSyntax literal when literal.IsKind(SyntaxKind.NumericLiteralExpression):
				// Token.Value is boxed as the literal's own type, such as Integer, Double or
				// Decimal, so it is converted with the invariant culture.
				return new DesignNumber(Convert.ToDouble(literal.Token.Value, CultureInfo.InvariantCulture)) { Source = code };
			case LiteralExpressionSyntax literal when literal.IsKind(SyntaxKind.FalseLiteralExpression) || literal.IsKind(SyntaxKind.TrueLiteralExpression):
				return new DesignBool(literal.IsKind(SyntaxKind.TrueLiteralExpression)) { Source = code };
			case UnaryExpressionSyntax { Operand: var operand } when expression.IsKind(SyntaxKind.UnaryMinusExpression) && Number(operand) is { } negated:
				return new DesignNumber(-negated) { Source = code };
			// Wrappers are looked through for the value, but Source keeps the whole expression,
			// casts included.
			case ParenthesizedExpressionSyntax parenthesized:
				return Value(parenthesized.Expression) with
				{
					Source = code
				};
			case CastExpressionSyntax cast:
				return Value(cast.Expression) with
				{
					Source = code
				};
			case PredefinedCastExpressionSyntax cast:
				return Value(cast.Expression) with
				{
					Source = code
				};
			case ObjectCreationExpressionSyntax
			{
				// "New Decimal(New Integer() {a, b, c, d})" is read through decimal's four-int
				// bits constructor, and all four parts must be numbers.
				ArgumentList.Arguments: [SimpleArgumentSyntax
				{
					Expression: ArrayCreationExpressionSyntax
					{
						Initializer: { Initializers.Count: 4 } initializer
					}
				}]
			} when SimpleName(((ObjectCreationExpressionSyntax) expression).Type.ToString()) == "Decimal"
				&& initializer.Initializers.Select(Number).ToList() is { } parts && parts.All(p => p.HasValue):
				return new DesignNumber((double) new decimal([.. parts.Select(p => (int) p!.Value)])) { Source = code };
			// Any other constructor with only numeric arguments is tried as a structure; when
			// Structure returns null, matching goes on to the next cases.
			case ObjectCreationExpressionSyntax objectCreation when Numbers(objectCreation.ArgumentList) is { } arguments && WinFormsValues.Structure(SimpleName(objectCreation.Type.ToString()), arguments) is { } value:
				return value with
				{
					Source = code
				};
			// Font takes a string literal family and a numeric size. A third argument's text, if
			// present, is the style, otherwise "". Further arguments are ignored.
			case ObjectCreationExpressionSyntax
			{
				ArgumentList.Arguments: [SimpleArgumentSyntax
				{
					Expression: LiteralExpressionSyntax
					{
						Token.Value: string family
					}
				}, SimpleArgumentSyntax
				{
					Expression: { } sizeExpression
				}, ..] rest
			} when SimpleName(((ObjectCreationExpressionSyntax) expression).Type.ToString()) == "Font" && Number(sizeExpression) is { } size:
				return WinFormsValues.Font(family, size, rest.Count > 2 ? rest[2].ToString() : "") with
				{
					Source = code
				};
			// FromArgb matches with three or four numeric arguments, whatever its receiver.
			case InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax
				{
					Name: SimpleNameSyntax
					{
						Identifier.Text: "FromArgb"
					}
				}, ArgumentList: var arguments
			} when Numbers(arguments) is { Count: 3 or 4 } argb:
				return WinFormsValues.Argb(argb) with
				{
					Source = code
				};
			// This case must come before the general member case below, or colors would be read as
			// enum values.
			case MemberAccessExpressionSyntax
			{
				Expression: { } owner,
				Name: var field
			} when owner.ToString().Split('.').Last() is "Color" or "SystemColors":
				return WinFormsValues.NamedColor(field.Identifier.Text) with
				{
					Source = code
				};
			case MemberAccessExpressionSyntax access:
				// Any other member is taken as an enum value.
				return new DesignEnum(access.Name.Identifier.Text) { Source = code };
			// "AnchorStyles.Top Or AnchorStyles.Left" gives "Top, Left". Any operand that isn't a
			// member access leaves the value opaque.
			case BinaryExpressionSyntax binary when binary.IsKind(SyntaxKind.OrExpression) && Flags(binary) is { } bits:
				return new DesignEnum(string.Join(", ", bits)) { Source = code };
		}

		// Anything else is kept as code.
		return new DesignOpaque(code);
	}

	private static List<string>? Flags(ExpressionSyntax expression) => expression switch
	{
		BinaryExpressionSyntax binary when binary.IsKind(SyntaxKind.OrExpression)
			&& Flags(binary.Left) is { } left && Flags(binary.Right) is { } right => [.. left, .. right],
		ParenthesizedExpressionSyntax parenthesized => Flags(parenthesized.Expression),
		MemberAccessExpressionSyntax { Name.Identifier.Text: var member } => [member],
		_ => null
	};

	private static List<double>? Numbers(ArgumentListSyntax? arguments)
	{
		if (arguments == null)
			return null;

		var result = new List<double>();

		foreach (ArgumentSyntax argument in arguments.Arguments)
		{
			// One argument that isn't a simple numeric one makes the whole list null.
			if (argument is not SimpleArgumentSyntax simple || Number(simple.Expression) is not { } value)
				return null;

			result.Add(value);
		}

		return result;
	}

	private static double? Number(ExpressionSyntax expression) => expression switch
	{
		LiteralExpressionSyntax literal when literal.IsKind(SyntaxKind.NumericLiteralExpression) => Convert.ToDouble(literal.Token.Value, CultureInfo.InvariantCulture),
		UnaryExpressionSyntax { Operand: var operand } when expression.IsKind(SyntaxKind.UnaryMinusExpression) => -Number(operand),
		CastExpressionSyntax cast => Number(cast.Expression),
		PredefinedCastExpressionSyntax cast => Number(cast.Expression),
		ParenthesizedExpressionSyntax parenthesized => Number(parenthesized.Expression),
		_ => null
	};

	/// <summary>
	/// A member reference, with `Me.` in front when the designer file uses it.
	/// </summary>
	public override string Member(FormCode code, string? owner, string name) => (code.UsesSelf ? "Me." : "") + (owner == null ? name : owner + "." + name);

	/// <summary>
	/// A statement. Visual Basic statements need no terminator.
	/// </summary>
	public override string Statement(string body) => body;

	/// <summary>
	/// An object construction, in the same form the IDE would write it.
	/// </summary>
	public override string New(string type, string arguments) => $"New {type}({arguments})";

	/// <summary>
	/// A member declaration. Controls and menus need WithEvents, which is what makes VB
	/// wire the handlers named in the Handles clauses.
	/// </summary>
	public override string Field(string type, string name, bool container)
		=> container ? $"Private {name} As {type}" : $"Friend WithEvents {name} As {type}";

	/// <summary>
	/// A section's header: the name between two empty comment lines.
	/// </summary>
	public override string[] Header(string name) => ["'", "'" + name, "'"];

	/// <summary>
	/// A member call.
	/// </summary>
	public override string Invoke(string target, string method, string argument) => $"{target}.{method}({argument})";

	/// <summary>
	/// Handlers are wired by Handles clauses in the code file, so the designer attaches none.
	/// </summary>
	public override string? AttachHandler(FormCode code, string owner, string eventName, string delegateType, string method) => null;

	/// <summary>
	/// A string literal, quoted and escaped the Visual Basic way.
	/// </summary>
	public override string String(string value) => SymbolDisplay.FormatPrimitive(value, quoteStrings: true, useHexadecimalNumbers: false);

	/// <summary>
	/// A Boolean literal.
	/// </summary>
	public override string Bool(bool value) => value ? "True" : "False";

	/// <summary>
	/// A flag list, cast back because the properties want the enum type rather than Integer.
	/// </summary>
	public override string Flags(string type, IReadOnlyList<string> members) => $"CType(({string.Join(" Or ", members.Select(m => type + "." + m))}), {type})";

	/// <summary>
	/// The operator that combines flags.
	/// </summary>
	public override string Or => "Or";

	/// <summary>
	/// A decimal, written from its bits.
	/// </summary>
	public override string Decimal(decimal value) => "New Decimal(New Integer() {" + string.Join(", ", decimal.GetBits(value).Select(b => b.ToString(CultureInfo.InvariantCulture))) + "})";

	/// <summary>
	/// A Single literal; whole values keep a decimal point.
	/// </summary>
	public override string Float(double value) => (value == Math.Floor(value) ? value.ToString("0.0", CultureInfo.InvariantCulture) : value.ToString("R", CultureInfo.InvariantCulture)) + "!";

	/// <summary>
	/// A number, keeping the type character of the literal it replaces.
	/// </summary>
	public override string Number(double value, string? existing)
	{
		// Whole values in Integer range are written without a decimal point.
		bool intLike = value == Math.Floor(value) && Math.Abs(value) < int.MaxValue;
		// Casting to long keeps whole values as plain digits. Fractions and values at or beyond
		// Integer range use round-trip format.
		string body = intLike ? ((long) value).ToString(CultureInfo.InvariantCulture) : value.ToString("R", CultureInfo.InvariantCulture);
		// Closing parentheses and spaces are trimmed first, so a wrapped literal such as
		// "CSng(1.5!)" still yields its type character. Any other final character gives no suffix.
		string? suffix = existing?.TrimEnd(')').TrimEnd() is { Length: > 0 } trimmed ? trimmed[^1] switch
		{
			'#' or '@' or 'D' or 'R' or 'F' or '!' or 'r' or 'd' or 'f' => trimmed[^1].ToString(),
			_ => ""
		} : "";

		// Only the ! and # suffixes get ".0" on whole values. For 3, replacing "1.5!" gives
		// "3.0!", replacing "2D" gives "3D", and replacing "7" gives "3".
		return suffix is "!" or "#" && intLike ? body + ".0" + suffix : body + suffix;
	}

	/// <inheritdoc />
	public override IReadOnlyList<DesignHandler> CodeHandlers(string codeText, string className)
	{
		var klass = FindClass(Parse(codeText), className);
		if (klass == null)
			return [];

		var handlers = new List<DesignHandler>();

		foreach (MethodBlockSyntax method in klass.Members.OfType<MethodBlockSyntax>())
			foreach (HandlesClauseItemSyntax item in method.SubOrFunctionStatement.HandlesClause?.Events ?? default)
				handlers.Add(new(item.EventContainer is WithEventsEventContainerSyntax container ? container.Identifier.Text : className, item.EventMember.Identifier.Text, method.SubOrFunctionStatement.Identifier.Text));

		return handlers;
	}

	private MethodBlockSyntax? Method(ClassBlockSyntax type, string name)
		=> type.Members.OfType<MethodBlockSyntax>().FirstOrDefault(m => string.Equals(m.SubOrFunctionStatement.Identifier.Text, name, StringComparison.OrdinalIgnoreCase));

	/// <inheritdoc />
	public override CodeMethod? FindMethod(string codeText, string className, string method)
	{
		var type = FindClass(Parse(codeText), className);
		if (type == null || Method(type, method) is not { } found)
			return null;

		return new(found.SubOrFunctionStatement.Identifier.Text, BodyOffset(codeText, found.SubOrFunctionStatement.Span.End), found.SpanStart, found.Span.End);
	}

	// "Private Sub x(...) Handles y" -> offset of the body's start: the line after it,
	// past any indentation already there.
	private static int BodyOffset(string text, int statementEnd)
	{
		int newline = text.IndexOf('\n', statementEnd);
		// With no newline after the statement, the body offset is the statement's end.
		if (newline < 0)
			return statementEnd;

		int body = newline + 1;
		while (body < text.Length && text[body] is '\t' or ' ')
			body++;

		return body;
	}

	// Whether a Handles item names the same event; `MyBase` and `MyClass` count as `Me`.
	private static bool Matches(HandlesClauseItemSyntax item, string handles)
	{
		// handles must hold a dot and is split at the last one, so "MyBase.Load" compares as
		// container MyBase, counted as Me, with member Load.
		string event_ = handles[..handles.LastIndexOf('.')];
		string member = handles[(handles.LastIndexOf('.') + 1)..];
		// Items with no WithEvents container (Me, MyBase, MyClass) are all compared as Me.
		string container = item.EventContainer is WithEventsEventContainerSyntax named ? named.Identifier.Text : "Me";
		return string.Equals(item.EventMember.Identifier.Text, member, StringComparison.OrdinalIgnoreCase)
			&& string.Equals(container, event_ is "MyBase" or "MyClass" ? "Me" : event_, StringComparison.OrdinalIgnoreCase);
	}

	// Visual Basic's identifiers are case-insensitive, so the match is too.
	/// <inheritdoc />
	public override (string Text, int BodyOffset) EnsureMethod(string codeText, string className, string method, string argsType, string? handles)
	{
		var type = FindClass(Parse(codeText), className) ?? throw new DesignEditException($"There's no class {className} in the code file.");

		// An existing method, matched ignoring case, keeps its signature; only a missing Handles
		// item is added.
		if (Method(type, method) is { } existing)
		{
			var statement = existing.SubOrFunctionStatement;
			string text = codeText;

			// The "!= true" test covers both a Sub with no Handles clause and a clause that lacks
			// this event, so an event already listed is never added twice.
			if (handles != null && statement.HandlesClause?.Events.Any(e => Matches(e, handles)) != true)
			{
				// With no clause, " Handles x" goes after the whole statement; otherwise ", x"
				// goes after the last item.
				text = statement.HandlesClause == null
					? text.Insert(statement.Span.End, " Handles " + handles)
					: text.Insert(statement.HandlesClause.Span.End, ", " + handles);
			}

			// Offsets shift after the insert, so the body offset comes from a fresh parse of the
			// edited text.
			return (text, FindMethod(text, className, method)!.BodyOffset);
		}

		string newline = FormLanguage.Newline(codeText);
		int at = type.EndClassStatement.SpanStart;
		string indent = FormLanguage.IndentAt(codeText, at);
		// New members take the last member's indentation; an empty class uses End Class's
		// indentation plus four spaces.
		string memberIndent = type.Members.Count > 0 ? FormLanguage.IndentAt(codeText, type.Members.Last().SpanStart) : indent + "    ";
		// The block goes in at the start of the End Class line, so End Class keeps its
		// indentation. Math.Max keeps the search start from going negative, and with no earlier
		// newline the result is 0.
		int insertAt = codeText.LastIndexOf('\n', Math.Max(0, at - 1)) + 1;
		string before = codeText[..insertAt].TrimEnd('\t', ' ');
		// A blank line separates the new method from the previous member, unless the class has no
		// members or the text before already ends in an empty line.
		string separator = type.Members.Count == 0 || before.EndsWith(newline + newline, StringComparison.Ordinal) ? "" : newline;
		string signature = $"{memberIndent}Private Sub {method}(sender As Object, e As {argsType}){(handles == null ? "" : " Handles " + handles)}{newline}";
		string block = $"{separator}{signature}{newline}{memberIndent}End Sub{newline}";

		// The returned offset is the start of the empty line between the new Sub and End Sub:
		// insertAt plus separator plus signature. With insertAt 100, a two-character newline
		// separator and a 60-character signature, the offset is 162.
		return (codeText.Insert(insertAt, block), insertAt + separator.Length + signature.Length);
	}

	/// <inheritdoc />
	public override string RemoveHandles(string codeText, string className, string handles)
	{
		var type = FindClass(Parse(codeText), className);

		// Only the first method whose clause names the event is edited; the method returns right
		// after it.
		foreach (MethodBlockSyntax method in type?.Members.OfType<MethodBlockSyntax>() ?? [])
		{
			if (method.SubOrFunctionStatement.HandlesClause is not { } clause || !clause.Events.Any(e => Matches(e, handles)))
				continue;

			var remaining = clause.Events.Where(e => !Matches(e, handles)).Select(e => e.ToString()).ToList();

			if (remaining.Count > 0)
			{
				// The other items keep their order, and the clause is rebuilt from their text.
				return codeText.Remove(clause.SpanStart, clause.Span.Length).Insert(clause.SpanStart, "Handles " + string.Join(", ", remaining));
			}

			int from = clause.SpanStart;

			// The spaces or tabs before Handles are removed too, so the Sub line ends without
			// trailing blanks.
			while (from > 0 && codeText[from - 1] is '\t' or ' ')
				from--;

			return codeText.Remove(from, clause.Span.End - from);
		}

		// The text comes back unchanged when the class is missing or no clause names the event.
		return codeText;
	}
}
