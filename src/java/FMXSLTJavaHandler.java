import java.io.*;
import java.nio.charset.StandardCharsets;
import javax.xml.parsers.SAXParserFactory;
import javax.xml.transform.*;
import javax.xml.transform.sax.SAXSource;
import javax.xml.transform.stream.*;
import org.xml.sax.*;
import org.xml.sax.ext.EntityResolver2;

/**
 * The Java side of the module: runs one transform, or with no file arguments only creates the
 * TransformerFactory, and reports its events as tab-separated lines on stdout.
 * Arguments: [xml xsl output [name value]...]; exit code 0 on success, 1 on failure.
 */
public class FMXSLTJavaHandler implements ErrorListener, EntityResolver2 {
    private final PrintStream out = new PrintStream(new FileOutputStream(FileDescriptor.out), true, StandardCharsets.UTF_8);
    private final BufferedReader in = new BufferedReader(new InputStreamReader(System.in, StandardCharsets.UTF_8));
    private boolean reported = false;

    public static void main(String[] args) {
        System.setErr(new PrintStream(new FileOutputStream(FileDescriptor.err), true, StandardCharsets.UTF_8));
        System.exit(new FMXSLTJavaHandler().run(args) ? 0 : 1);
    }

    private boolean run(String[] args) {
        boolean transform = args.length >= 3;
        try {
            if (transform) event("StartDocument", args[0]);
            TransformerFactory factory = TransformerFactory.newInstance();
            if (!transform) return true;
            factory.setErrorListener(this);
            Transformer transformer = factory.newTransformer(new StreamSource(new File(args[1])));
            transformer.setErrorListener(this);
            for (int i = 3; i + 1 < args.length; i += 2) transformer.setParameter(args[i], args[i + 1]);
            SAXParserFactory parserFactory = SAXParserFactory.newInstance();
            parserFactory.setNamespaceAware(true);
            XMLReader reader = parserFactory.newSAXParser().getXMLReader();
            reader.setEntityResolver(this);
            InputSource input = new InputSource(new File(args[0]).toURI().toString());
            transformer.transform(new SAXSource(reader, input), new StreamResult(new File(args[2])));
            return true;
        } catch (Throwable e) {
            if (!reported) event("FatalError", e.toString(), null, null, "-1", "-1");
            return false;
        } finally {
            if (transform) event("EndDocument");
        }
    }

    private void event(String... fields) {
        StringBuilder line = new StringBuilder();
        for (String field : fields) {
            if (line.length() > 0) line.append('\t');
            line.append(field == null ? "" : field.replaceAll("[\t\r\n]", " "));
        }
        out.println(line);
    }

    private void report(String kind, TransformerException e) {
        SourceLocator locator = e.getLocator();
        if (locator == null && e.getCause() instanceof SAXParseException) {
            SAXParseException cause = (SAXParseException) e.getCause();
            event(kind, cause.getMessage(), cause.getPublicId(), cause.getSystemId(),
                    String.valueOf(cause.getLineNumber()), String.valueOf(cause.getColumnNumber()));
        } else if (locator == null) event(kind, e.getMessageAndLocation(), null, null, "-1", "-1");
        else event(kind, e.getMessage(), locator.getPublicId(), locator.getSystemId(),
                String.valueOf(locator.getLineNumber()), String.valueOf(locator.getColumnNumber()));
    }

    public void warning(TransformerException e) {
        report("Warning", e);
    }

    public void error(TransformerException e) {
        reported = true;
        report("Error", e);
    }

    public void fatalError(TransformerException e) throws TransformerException {
        reported = true;
        report("FatalError", e);
        throw e;
    }

    // The module answers each look-up with the entity's local file; an empty line leaves it to the parser.
    public InputSource resolveEntity(String name, String publicId, String baseURI, String systemId) throws IOException {
        event("ResolveEntity", name, publicId, baseURI, systemId);
        String path = in.readLine();
        return path == null || path.isEmpty() ? null : new InputSource(new File(path).toURI().toString());
    }

    public InputSource resolveEntity(String publicId, String systemId) throws IOException {
        return resolveEntity(null, publicId, null, systemId);
    }

    public InputSource getExternalSubset(String name, String baseURI) {
        return null;
    }
}
