// Stand-in for the Saxon XSLT processor (Saxon.Api). No package registry here serves Saxon for .NET,
// and no served .NET package runs XSLT 2.0. It offers only the members that Pruefworker.cs calls and
// hands the work to .NET's XslCompiledTransform (XSLT 1.0) and XPathNavigator (XPath 1.0) over
// documents loaded with line information. A stylesheet that needs XSLT 2.0 does not compile here.
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Saxon.Api;

public sealed class Processor
{
    public Processor(bool licensedEdition) { }

    public DocumentBuilder NewDocumentBuilder() => new();
    public XPathCompiler NewXPathCompiler() => new();
    public XsltCompiler NewXsltCompiler() => new();
}

/// <summary>A sequence of items.</summary>
public class XdmValue
{
    private readonly List<XdmItem> _items;
    internal XdmValue(List<XdmItem> items) => _items = items;

    public int Count => _items.Count;
    public XdmItem this[int i] => _items[i];
}

public abstract class XdmItem : XdmValue
{
    protected XdmItem() : base([]) { }
}

/// <summary>A node of a document loaded with line information.</summary>
public sealed class XdmNode : XdmItem
{
    internal readonly XPathNavigator Navigator;
    internal XdmNode(XPathNavigator navigator) => Navigator = navigator;

    /// <summary>Line of the node in its source; 0 when unknown.</summary>
    public int LineNumber => Navigator is IXmlLineInfo li && li.HasLineInfo() ? li.LineNumber : 0;

    public override string ToString() => Navigator.OuterXml;

    internal static XdmNode Load(Stream input, Uri? baseUri = null)
    {
        using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit },
            baseUri?.ToString());
        return new XdmNode(new XPathDocument(reader).CreateNavigator());
    }
}

public sealed class DocumentBuilder
{
    /// <summary>Line information is always kept.</summary>
    public bool LineNumbering { get; set; }

    /// <summary>Required for a stream, which carries no URI of its own.</summary>
    public Uri? BaseUri { get; set; }

    public XdmNode Build(Stream input) =>
        XdmNode.Load(input, BaseUri ?? throw new ArgumentException("No base URI supplied for the document."));
}

public sealed class XPathCompiler
{
    /// <summary>Evaluates a node-selecting XPath 1.0 expression with the item as context.</summary>
    public XdmValue Evaluate(string expression, XdmItem context)
    {
        var nodes = new List<XdmItem>();
        foreach (XPathNavigator n in ((XdmNode)context).Navigator.Select(expression))
            nodes.Add(new XdmNode(n.Clone()));
        return new XdmValue(nodes);
    }
}

public sealed class XsltCompiler
{
    public Uri? BaseUri { get; set; }

    /// <summary>Compiles an XSLT 1.0 stylesheet; throws when it does not compile.</summary>
    public XsltExecutable Compile(Stream stylesheet)
    {
        using var reader = XmlReader.Create(stylesheet, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit },
            BaseUri?.ToString());
        reader.MoveToContent();
        var version = reader.GetAttribute("version");
        if (version != "1.0")
            throw new XsltException($"XSLT version {version} is not supported here, only 1.0.");
        var xslt = new XslCompiledTransform();
        xslt.Load(reader);
        return new XsltExecutable(xslt);
    }
}

public sealed class XsltExecutable
{
    private readonly XslCompiledTransform _xslt;
    internal XsltExecutable(XslCompiledTransform xslt) => _xslt = xslt;

    public Xslt30Transformer Load30() => new(_xslt);
}

public sealed class Xslt30Transformer
{
    private readonly XslCompiledTransform _xslt;
    internal Xslt30Transformer(XslCompiledTransform xslt) => _xslt = xslt;

    /// <summary>XSLT 1.0 has no separate global context: the input node serves as both.</summary>
    public XdmItem? GlobalContextItem { get; set; }

    public void ApplyTemplates(XdmNode input, XdmDestination destination)
    {
        var output = new MemoryStream();
        using (var writer = XmlWriter.Create(output, _xslt.OutputSettings))
            _xslt.Transform(input.Navigator, writer);
        output.Position = 0;
        destination.XdmNode = XdmNode.Load(output);
    }
}

public sealed class XdmDestination
{
    public XdmNode XdmNode { get; internal set; } = null!;
}
