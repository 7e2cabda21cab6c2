/*
 * Reads a C# designer file with Roslyn and turns the class that declares InitializeComponent into
 * a FormCode: its fields, plus each body statement classified as an assignment, a handler
 * attachment, an Add or AddRange call, or something else, with the source offsets needed to splice
 * edits back into the text. Right-hand values become design values only for the literal,
 * constructor, color, enum and flag shapes that Value recognises; anything else is kept as opaque
 * text. The writing members format statements, literals, fields and headers, and Member and
 * AttachHandler follow the this-prefix and qualified-delegate style that Read detected in the
 * existing body. The code-behind helpers locate a method by name in a named class, or insert an
 * empty handler just before that class's closing brace.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>The C# side of the form: its syntax, and the code it writes.</summary>
internal sealed class CSharpForms : FormLanguage
{
	public static CSharpForms Instance { get; } = new();

	/// <summary>
	/// Matches three comment lines whose middle line holds a single word, the same shape that
	/// Header writes, with trailing blanks and either line ending allowed.
	/// </summary>
	static readonly Regex HeaderPattern = new(
		@"//[ \t]*\r?\n[ \t]*//[ \t]*\w+[ \t]*\r?\n[ \t]*//", RegexOptions.CultureInvariant);

	/// <summary>
	/// Names compare ordinally and case-sensitively, as C# identifiers do.
	/// </summary>
	public override StringComparer Names => StringComparer.Ordinal;

	public override FormCode Read(string text)
	{
		var syntaxTree = CSharpSyntaxTree.ParseText(text);
		var root = syntaxTree.GetCompilationUnitRoot();
		// Only the first class in document order that declares InitializeComponent is used, and
		// nested classes count as well.
		var type = FindClass(root, null, true);
		var method = type?.Members.OfType<MethodDeclarationSyntax>()
			.First(m => m.Identifier.Text == "InitializeComponent").Body;
		// Null when no such class exists, or when InitializeComponent has no block body, for
		// example when it is expression-bodied.
		if (method is null)
			return null;

		// Every declarator becomes its own field, but each one carries the span of the whole
		// declaration, so the last flag records whether that declaration holds this variable
		// alone.
		var fields = type.Members.OfType<FieldDeclarationSyntax>().SelectMany(f =>
			f.Declaration.Variables.Select(v =>
				new FormField(v.Identifier.Text, f.Declaration.Type.ToString(),
					f.SpanStart, f.Span.End, f.Declaration.Variables.Count == 1))).ToList();

		// UsesSelf and Qualified come from a plain substring search of the body text, so comments
		// and string literals also count.
		var body = method.ToString();
		return new FormCode(text, type.Identifier.Text,
			type.BaseList?.Types.FirstOrDefault()?.Type.ToString(), fields,
			[.. method.Statements.Select(Statement)],
			method.OpenBraceToken.Span.End, type.CloseBraceToken.SpanStart,
			type.Members.Last().SpanStart)
		{
			UsesSelf = body.Contains("this.", StringComparison.Ordinal),
			Qualified = body.Contains("System.Drawing.", StringComparison.Ordinal),
		};
	}

	/// <summary>
	/// With no name, any class matches. With withInitializeComponent set, a class must also declare
	/// a method of that name.
	/// </summary>
	static ClassDeclarationSyntax FindClass(CompilationUnitSyntax root, string name,
		bool withInitializeComponent = false) =>
		root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault(c => (name is null || c.Identifier.Text == name)
			&& (!withInitializeComponent
				|| c.Members.OfType<MethodDeclarationSyntax>().Any(m => m.Identifier.Text == "InitializeComponent")));

	public override string DeclaredBase(string text, string className)
	{
		var type = FindClass(CSharpSyntaxTree.ParseText(text).GetCompilationUnitRoot(), className);
		// Null when the class or its base list is missing. The first listed type is returned even
		// when it is an interface.
		return type?.BaseList?.Types.FirstOrDefault()?.Type.ToString();
	}

	static FormStatement Statement(StatementSyntax statement)
	{
		// The offset and end exclude trivia, while after starts at the full span, which includes
		// the leading comments and indentation.
		var offset = statement.SpanStart;
		var end = statement.Span.End;
		var after = statement.FullSpan.Start;
		// Single-line comments above the statement are kept without their slashes, so "// button1"
		// yields "button1".
		var comments = statement.GetLeadingTrivia().Where(t => t.IsKind(SyntaxKind.SingleLineCommentTrivia))
			.Select(t => t.ToString()[2..].Trim()).ToList();

		var names = NamesIn(statement);
		if (statement is not ExpressionStatementSyntax { Expression: var expression })
			return new FormOther(offset, end, after, comments, names);

		// A path assignment such as this.button1.Text = "OK" gives the target ["button1", "Text"].
		// The type name is passed only when the right side is a new expression.
		if (expression is AssignmentExpressionSyntax
			{
				RawKind: (int)SyntaxKind.SimpleAssignmentExpression,
				Left: var left, Right: var right,
			} assignment && Target(left) is { Count: > 0 } ownerTarget)
			return new FormAssignment(offset, end, after, comments, names,
				ownerTarget, Value(right),
				right.SpanStart, right.Span.End, (right as ObjectCreationExpressionSyntax)?.Type.ToString());

		// The last path part is the event and the rest is the owner: this.button1.Click += new
		// EventHandler(this.button1_Click) gives ["button1"], "Click" and "button1_Click". For
		// this.Click the owner is empty.
		if (expression is AssignmentExpressionSyntax
			{
				RawKind: (int)SyntaxKind.AddAssignmentExpression,
				Left: var callField, Right: var callback,
			} && Target(callField) is { Count: > 0 } owner
			&& MethodOf(callback) is { } method)
			return new FormHandler(offset, end, after, comments, names,
				owner[..^1], owner[^1], method);

		if (expression is InvocationExpressionSyntax
			{
				Expression: MemberAccessExpressionSyntax
				{
					Name: { } name,
				} member,
				ArgumentList: { Arguments: var arguments },
			} && Target(member.Expression) is { Count: > 0 } target
			&& name.Identifier.Text is "Add" or "AddRange")
		{
			// A single array argument, as in AddRange(new Control[] { a, b }), takes its items
			// from the initializer and records that initializer's span. Otherwise each argument is
			// an item, and -1 marks that no span exists.
			if (arguments.Count == 1 && arguments[0].Expression is ArrayCreationExpressionSyntax
				{
					Initializer: { } initializer,
				})
				return new FormAdd(offset, end, after, comments, names, target, true,
					[.. initializer.Expressions.Select(Item)],
					initializer.SpanStart, initializer.Span.End);

			return new FormAdd(offset, end, after, comments, names, target, false,
				[.. arguments.Select(a => Item(a.Expression))], -1, -1);
		}

		return new FormOther(offset, end, after, comments, names);
	}

	/// <summary>
	/// The name is set only when the item is a one-part path, such as this.button1 or button1.
	/// </summary>
	static FormItem Item(ExpressionSyntax expression) =>
		new(Target(expression) is [var one] ? one : null,
			expression.SpanStart, expression.Span.End, expression.ToString());

	// The method that a handler value comes down to, from `new EventHandler(Method)` or `this.Method`.
	static string MethodOf(ExpressionSyntax expression) =>
		expression is ObjectCreationExpressionSyntax
		{
			// A one-argument new is unwrapped recursively. A two-part path such as this.a.b is not
			// a method, so the result is null.
			ArgumentList: { Arguments: [{ Expression: var inner }] },
		}
			? MethodOf(inner)
			: Target(expression) is [var name] ? name : null;

	// The names used inside a statement. Of a dotted name only its first part counts,
	// or the part after `this.`.
	static HashSet<string> NamesIn(SyntaxNode statement) =>
		statement.DescendantNodes().OfType<IdentifierNameSyntax>()
			.Where(identifier => identifier.Parent is not MemberAccessExpressionSyntax member
				|| ReferenceEquals(member.Expression, identifier) || member.Expression is ThisExpressionSyntax)
			.Select(identifier => identifier.Identifier.Text).ToHashSet(StringComparer.Ordinal);

	/// <summary>
	/// Walks from the outermost member access inward, prepending each name: this.panel1.Controls
	/// gives ["panel1", "Controls"], and bare this gives an empty list, which callers reject
	/// through Count &gt; 0. Invocations, indexers and other shapes give null.
	/// </summary>
	static List<string> Target(ExpressionSyntax expression)
	{
		var parts = new List<string>();
		while (true)
			switch (expression)
			{
				case MemberAccessExpressionSyntax { Expression: var inner, Name.Identifier.Text: var part }:
					parts.Insert(0, part);
					expression = inner;
					continue;
				case ThisExpressionSyntax: return parts;
				case IdentifierNameSyntax { Identifier.Text: var name }:
					parts.Insert(0, name);
					return parts;
				case ParenthesizedExpressionSyntax { Expression: var inner }:
					expression = inner;
					continue;
				default: return null;
			}
	}

	// `System.Windows.Forms.DockStyle` to `DockStyle`, and `Image` to `Image`.
	static string SimpleName(string type)
	{
		var parts = type.Split('.');
		return parts[^1].Split('<')[0];
	}

	// Only the shapes that are understood become a value. Everything else stays as
	// the text it came from, so it's written back untouched and can be seen, but
	// can't be edited with the designer.
	static DesignValue Value(ExpressionSyntax expression)
	{
		var text = expression.ToString();
		switch (expression)
		{
			// ValueText is the unescaped content. Source keeps the literal exactly as written.
			case LiteralExpressionSyntax { RawKind: (int)SyntaxKind.StringLiteralExpression, Token: var token }:
				return new DesignText(token.ValueText) { Source = text };
			case LiteralExpressionSyntax { RawKind: (int)SyntaxKind.NumericLiteralExpression, Token: var token } number:
				return new DesignNumber(Convert.ToDouble(token.Value, CultureInfo.InvariantCulture)) { Source = text };
			case LiteralExpressionSyntax { RawKind: (int)SyntaxKind.TrueLiteralExpression or (int)SyntaxKind.FalseLiteralExpression } flag:
				return new DesignBool(flag.IsKind(SyntaxKind.TrueLiteralExpression)) { Source = text };
			case PrefixUnaryExpressionSyntax
			{
				OperatorToken.Text: "-",
				Operand: LiteralExpressionSyntax { RawKind: (int)SyntaxKind.NumericLiteralExpression, Token: var token },
			}:
				return new DesignNumber(-Convert.ToDouble(token.Value, CultureInfo.InvariantCulture)) { Source = text };
			// Parentheses and casts are unwrapped for the value, but Source keeps the outer text,
			// such as ((byte)(200)).
			case ParenthesizedExpressionSyntax { Expression: var inner }:
				return Value(inner) with { Source = text };
			case CastExpressionSyntax { Expression: var inner }:
				return Value(inner) with { Source = text };
			// Four integers form the decimal's bit layout: { 15, 0, 0, 65536 } sets scale 1 in the
			// flags word, which gives 1.5.
			case ObjectCreationExpressionSyntax
			{
				Type: var creatingType,
				ArgumentList.Arguments: [{ Expression: ArrayCreationExpressionSyntax
				{
					Initializer: { } initializer,
				} }],
			}
				when SimpleName(creatingType.ToString()) is "decimal" or "Decimal"
				&& initializer.Expressions.Count == 4
				&& initializer.Expressions.Select(Number).ToList() is var parts
				&& parts.All(p => p is not null):
				return new DesignNumber((double)new decimal(parts.Select(p => (int)p!.Value).ToArray())) { Source = text };
			// Any constructor whose arguments are all numbers is offered to
			// WinFormsValues.Structure by simple type name, for example new
			// System.Drawing.Point(12, 40) as "Point" with [12, 40]. A null result falls through
			// to the later cases.
			case ObjectCreationExpressionSyntax
				{
					ArgumentList: { Arguments: var arguments },
				} creation
				when Numbers(creation.ArgumentList) is { } numbers
				&& WinFormsValues.Structure(SimpleName(creation.Type.ToString()), numbers) is { } structure:
				return structure with { Source = text };
			// The face must be a string literal and the size must be a number. The third argument,
			// when present, is passed as raw text, so new Font("Sans", 9F, FontStyle.Bold) gives
			// "Sans", 9 and "FontStyle.Bold".
			case ObjectCreationExpressionSyntax
			{
				Type: var type,
				ArgumentList: { Arguments: [{ Expression: LiteralExpressionSyntax
				{
					RawKind: (int)SyntaxKind.StringLiteralExpression,
					Token: var face,
				} }, { Expression: var size }, ..] arguments },
			} when SimpleName(type.ToString()) == "Font" && Number(size) is { } pixels:
				return WinFormsValues.Font(face.ValueText, pixels, arguments.Count > 2 ? arguments[2].Expression.ToString() : "") with { Source = text };
			case InvocationExpressionSyntax
			{
				Expression: MemberAccessExpressionSyntax
				{
					Name.Identifier.Text: "FromArgb",
				},
				ArgumentList: var arguments2,
			} when Numbers(arguments2) is { Count: >= 3 and <= 4 } channels:
				return WinFormsValues.Argb(channels) with { Source = text };
			// Only the last segment of the owner is checked, so System.Drawing.Color.Red is a
			// named color, while System.Windows.Forms.DockStyle.Fill becomes the enum member
			// "Fill".
			case MemberAccessExpressionSyntax
			{
				Expression: var owner,
				Name.Identifier: var name,
			} access:
				var ownerName = owner.ToString().Split('.')[^1];
				if (ownerName == "Color" || ownerName == "SystemColors")
					return WinFormsValues.NamedColor(name.Text) with { Source = text };
				return new DesignEnum(name.Text) { Source = text };
			// AnchorStyles.Top | AnchorStyles.Left becomes "Top, Left". If any operand is not a
			// member access, the break leaves the value opaque.
			case BinaryExpressionSyntax { RawKind: (int)SyntaxKind.BitwiseOrExpression } combination:
				if (Flags(combination) is not { Count: > 0 } members)
					break;
				return new DesignEnum(string.Join(", ", members)) { Source = text };
		}
		return new DesignOpaque(text);
	}

	// The members joined by `|`, if that's all there is.
	static List<string> Flags(ExpressionSyntax expression) =>
		expression switch
		{
			BinaryExpressionSyntax { RawKind: (int)SyntaxKind.BitwiseOrExpression, Left: var left, Right: var right }
				when Flags(left) is { } first && Flags(right) is { } second => [.. first, .. second],
			ParenthesizedExpressionSyntax { Expression: var inner } => Flags(inner),
			MemberAccessExpressionSyntax { Name.Identifier.Text: var member } => [member],
			_ => null,
		};

	/// <summary>
	/// A missing argument list, as in an object creation with no parentheses, gives null, and so
	/// does any non-numeric argument. Zero arguments give an empty list.
	/// </summary>
	static List<double> Numbers(ArgumentListSyntax arguments)
	{
		if (arguments is null)
			return null;

		var list = new List<double>();
		foreach (var argument in arguments.Arguments)
		{
			if (Number(argument.Expression) is not { } number)
				return null;
			list.Add(number);
		}
		return list;
	}

	// A literal, possibly negated, possibly cast.
	static double? Number(ExpressionSyntax expression) =>
		expression switch
		{
			LiteralExpressionSyntax { RawKind: (int)SyntaxKind.NumericLiteralExpression, Token: var token } =>
				Convert.ToDouble(token.Value, CultureInfo.InvariantCulture),
			PrefixUnaryExpressionSyntax { OperatorToken.Text: "-", Operand: var inner } => -Number(inner),
			CastExpressionSyntax { Expression: var inner } => Number(inner),
			ParenthesizedExpressionSyntax { Expression: var inner } => Number(inner),
			_ => null,
		};

	/// <summary>
	/// With UsesSelf set, owner "button1" and name "Text" give "this.button1.Text". A null owner
	/// leaves just the name.
	/// </summary>
	public override string Member(FormCode code, string owner, string name) =>
		(code.UsesSelf ? "this." : "") + (owner is null ? name : owner + '.' + name);

	public override string Statement(string body) => body + ';';

	public override string New(string type, string arguments) => $"new {type}({arguments})";

	/// <summary>
	/// Container fields get an explicit null initializer.
	/// </summary>
	public override string Field(string type, string name, bool container) =>
		container ? $"private {type} {name} = null;" : $"private {type} {name};";

	public override string[] Header(string name) => ["// ", "// " + name, "// "];

	public override bool HasHeaders(string text) => HeaderPattern.IsMatch(text);

	public override string Invoke(string target, string method, string argument) =>
		Statement($"{target}.{method}({argument})");

	/// <summary>
	/// When Qualified, this writes this.button1.Click += new
	/// System.EventHandler(this.button1_Click); otherwise it writes button1.Click +=
	/// button1_Click;.
	/// </summary>
	public override string AttachHandler(FormCode code, string owner, string eventName, string delegateType, string method)
	{
		var member = Member(code, owner, eventName);
		var handler = Member(code, null, method);
		return Statement(code.Qualified ? $"{member} += new {delegateType}({handler})" : member + " += " + handler);
	}

	/// <summary>
	/// Roslyn's formatter escapes the text and adds the surrounding quotes.
	/// </summary>
	public override string String(string value) =>
		Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatLiteral(value, quote: true);

	public override string Bool(bool value) => value ? "true" : "false";

	/// <summary>
	/// This is the inverse of the decimal case in Value: 1.5m is written as new decimal(new int[] {
	/// 15, 0, 0, 65536 }).
	/// </summary>
	public override string Decimal(decimal value) =>
		"new decimal(new int[] { " + string.Join(", ", decimal.GetBits(value).Select(b => b.ToString(CultureInfo.InvariantCulture))) + " })";

	/// <summary>
	/// The round-trip format plus F, so 9.75 becomes 9.75F.
	/// </summary>
	public override string Float(double value) => value.ToString("R", CultureInfo.InvariantCulture) + 'F';

	// Whole numbers are written without a fraction; the suffix of the existing literal is kept.
	public override string Number(double value, string existing)
	{
		// The magnitude check keeps the long cast to values below int.MaxValue, so 12.0 becomes
		// "12" and 2.5 becomes "2.5".
		var text = value == Math.Floor(value) && Math.Abs(value) < int.MaxValue
			? ((long)value).ToString(CultureInfo.InvariantCulture)
			: value.ToString("R", CultureInfo.InvariantCulture);
		// Closing parentheses are trimmed so that a suffix inside casts is found: for
		// ((float)(9.5F)) the suffix is F, and for (10) there is none.
		var trimmed = existing?.TrimEnd(')').TrimEnd();
		var suffix = trimmed is { Length: > 0 } && char.IsLetter(trimmed[^1])
			&& trimmed[^1] is 'F' or 'f' or 'M' or 'm' or 'D' or 'd'
				? trimmed[^1].ToString()
				: "";
		return text + suffix;
	}

	/// <summary>
	/// Type "AnchorStyles" with Top and Left gives ((AnchorStyles)((AnchorStyles.Top |
	/// AnchorStyles.Left))).
	/// </summary>
	public override string Flags(string type, System.Collections.Generic.IReadOnlyList<string> members) =>
		$"(({type})(({string.Join(" | ", members.Select(m => type + '.' + m))})))";

	public override string Or => "|";

	public override System.Collections.Generic.IReadOnlyList<DesignHandler> CodeHandlers(
		string codeText, string className) => [];

	public override CodeMethod FindMethod(string codeText, string className, string method)
	{
		// The body offset points past the indentation of the line after the opening brace. Without
		// a block body, the end of the declaration is used instead.
		var type = FindClass(CSharpSyntaxTree.ParseText(codeText).GetCompilationUnitRoot(), className);
		var declared = type?.Members.OfType<MethodDeclarationSyntax>().FirstOrDefault(m => m.Identifier.Text == method);
		return declared is null ? null
			: new(method, BodyOffset(codeText, declared.Body?.OpenBraceToken.Span.End ?? declared.Span.End),
				declared.SpanStart, declared.Span.End);
	}

	static int BodyOffset(string text, int openBraceEnd)
	{
		// Past the indentation of the line after the brace.
		var start = text.IndexOf('\n', openBraceEnd);
		// When no line break follows the brace, the offset is the brace's end itself. For
		// "{\n\t\tint x;" it lands on the i.
		if (start < 0)
			return openBraceEnd;
		var offset = start + 1;
		while (offset < text.Length && (text[offset] == '\t' || text[offset] == ' '))
			offset++;
		return offset;
	}

	public override (string Text, int BodyOffset) EnsureMethod(
		string codeText, string className, string method, string argsType, string handles)
	{
		// An existing method leaves the text unchanged and returns its body offset.
		if (FindMethod(codeText, className, method) is { } existing)
			return (codeText, existing.BodyOffset);

		var type = FindClass(CSharpSyntaxTree.ParseText(codeText).GetCompilationUnitRoot(), className)
			?? throw new DesignEditException("There's no class " + className + " in the code file.");
		var nl = Newline(codeText);
		var close = type.CloseBraceToken.SpanStart;
		var indent = IndentAt(codeText, close);
		// The new method copies the indentation of the class's last member. An empty class gets
		// the closing brace's indentation plus four spaces.
		var memberIndent = type.Members.Count > 0
			? IndentAt(codeText, type.Members.Last().SpanStart)
			: indent + "    ";
		// The method is inserted at the start of the closing brace's line. Math.Max keeps the
		// search index valid when the brace sits at offset zero.
		var lineStart = codeText.LastIndexOf('\n', Math.Max(0, close - 1)) + 1;
		// A blank line before the new method, unless the class opens right there or one is there already.
		var before = codeText[..lineStart].TrimEnd(' ', '\t');
		var gap = before.EndsWith('{') || before.EndsWith(nl + nl, StringComparison.Ordinal) ? "" : nl;
		var header = $"{memberIndent}private void {method}(object sender, {argsType} e){nl}{memberIndent}{{{nl}";
		var block = $"{gap}{header}{nl}{memberIndent}}}{nl}";
		// The returned offset is the start of the blank line between the new method's braces, just
		// past the inserted gap and header.
		return (codeText.Insert(lineStart, block), lineStart + gap.Length + header.Length);
	}

	public override string RemoveHandles(string codeText, string className, string handles) => codeText;
}
