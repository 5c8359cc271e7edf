/*
 * Tests the order export against an SQLite database that is built once from navision.sql and the
 * rows below and is reached through EUROWHEELS_DB. Each test reads an order through OrderControl
 * and checks one thing: the mapped fields, the errors for bad orders, the file written by ToFile,
 * the debug printout, or real uploads to a local pyftpdlib server.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Misadex.RotyreEDI;
using Xunit;

public class OrderTests
{
    // K1: two item lines with their references (each after a reference that must not be picked),
    // car notes after each, and a type-0 line that is no note; K2: one line; K3: no item lines;
    // K4: 30 item lines.
    private const string Rows = @"
insert into [EW$Købshoved] values ('K1', 1, 'Hjulgården', 'Søren Ærø', 'Åvej 2', '8000', 'Århus', ' '),
 ('K2', 1, 'Firma', null, 'Weg 1', '20095', 'Hamburg', ' de '), ('K3', 1, 'X', '', '', '', '', ''), ('K4', 1, 'X', '', '', '', '', '');
insert into [EW$Købslinje] values ('K1', 1, 10000, 2, 'V1', '205/55 R16', 4, 95), ('K1', 1, 10051, 0, '', 'AB 123', 0, 0),
 ('K1', 1, 10052, 0, '', 'Golf', 0, 0), ('K1', 1, 10060, 0, '', 'No note', 0, 0), ('K1', 1, 20000, 2, 'V2', '195/65 R15', 2, 80.5),
 ('K1', 1, 20051, 0, '', 'CD 456', 0, 0), ('K2', 1, 10000, 2, 'V2', 'Tyre', 1, 10);
insert into [EW$Købslinje] with recursive n(i) as (select 1 union all select i + 1 from n where i < 30)
 select 'K4', 1, i * 10000, 2, 'V1', 'Tyre', 1, 10 from n;
insert into [EW$Vare] values ('V1', 'P1'), ('V2', 'P2');
insert into [EW$Varereference] values ('V1', 3, 'EAN13', 'cancelled', 1), ('V1', 2, '11111111', 'other', 0),
 ('V1', 4, 'P9', 'other', 0), ('V1', 3, 'EAN13', '5701', 0), ('V1', 2, '89872996', 'RT-1', 0), ('V1', 4, 'P1', 'M-1', 0),
 ('V2', 3, 'EAN13', '5702', 0), ('V2', 2, '89872996', 'RT-2', 0), ('V2', 4, 'P2', 'M-2', 0);";

    /// <summary>
    /// Runs once, before any test uses the class, so the database and EUROWHEELS_DB exist before
    /// EurowheelsDataContext reads the variable.
    /// </summary>
    static OrderTests()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "navision.db");
        using (var connection = new SqliteConnection("Data Source=" + path))
        {
            connection.Open();
            var command = connection.CreateCommand();
            // One command runs the schema and the inserts. navision.sql must therefore be in the
            // working directory and end its last statement with a semicolon before Rows begins.
            command.CommandText = File.ReadAllText("navision.sql") + Rows;
            command.ExecuteNonQuery();
        }
        Environment.SetEnvironmentVariable("EUROWHEELS_DB", path);
    }

    /// <summary>
    /// The user and password match the account the FTP test starts pyftpdlib with.
    /// </summary>
    private static Order Read(string orderNo, string ftpServer = null, string ftpFolder = null)
    {
        return new OrderControl(ftpServer, "edi", "secret", ftpFolder).FromNavisionOrder(orderNo);
    }

    [Fact]
    public void FromNavisionOrderReadsHeaderLinesAndCarNotes()
    {
        var order = Read("K1");

        Assert.Equal("129420", order.bestellung[0].kundeid);
        Assert.Equal("K1", order.bestellungdetails[0].id);
        var address = order.lieferanschrift[0];
        // Danish letters come out spelled plainly, so Hjulgården becomes Hjulgaarden and Søren Ærø
        // becomes Soeren Aeroe, and the blank country ' ' becomes DK.
        Assert.Equal(new[] { "Hjulgaarden", "Soeren Aeroe", "Aavej 2", "8000", "Aarhus", "DK" },
            new[] { address.firma, address.mitarbeiter, address.strasse, address.plz, address.ort, address.land });
        // Only the two type-2 lines become positions.
        Assert.Equal(2, order.bestellposition.Rows.Count);
        var first = order.bestellposition[0];
        var second = order.bestellposition[1];
        Assert.Equal((1, "RT-1", "205/55 R16", "5701", "M-1", 4, 95m, "AB 123, Golf"),
            (first.nr, first.rotyreid, first.reifengroesse, first.ean, first.herstellerartikelnummer, first.anzahl, first.preis, first.autoinformationen));
        Assert.Equal((2, "RT-2", "195/65 R15", "5702", "M-2", 2, 80.5m, "CD 456"),
            (second.nr, second.rotyreid, second.hersteller_profil, second.ean, second.herstellerartikelnummer, second.anzahl, second.preis, second.autoinformationen));
    }

    [Fact]
    public void FromNavisionOrderUpperCasesCountryAndRejectsMissingOrders()
    {
        // The country ' de ' is trimmed and upper-cased.
        Assert.Equal("DE", Read("K2").lieferanschrift[0].land);
        // K404 has no header row, while K3 has a header but no item lines, and each case throws a
        // different exception.
        Assert.Throws<KeyNotFoundException>(() => Read("K404"));
        Assert.Throws<RowNotInTableException>(() => Read("K3"));
    }

    [Fact]
    public void ToFileWritesNestedXmlAndReplacesTheFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(folder, "Order-129420-K1.xml");
        var order = Read("K1");

        // The first write carries a byte order mark. If the second write replaced the file, its
        // first byte must then be '<'.
        order.ToFile(folder, emitBom: true);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(file).Take(3));
        order.ToFile(folder);

        Assert.Equal((byte)'<', File.ReadAllBytes(file)[0]);
        var root = XDocument.Load(file).Root;
        Assert.Equal("xml_bestellung", root.Name.LocalName);
        // The root holds one bestellung element, whose children are kundeid and then the nested
        // rows, including two bestellposition for K1.
        Assert.Equal(new[] { "kundeid", "bestellungdetails", "lieferanschrift", "bestellposition", "bestellposition" },
            root.Elements().Single().Elements().Select(e => e.Name.LocalName));
        Assert.DoesNotContain(root.Descendants(), e => e.Name == "bestellung_Id");
    }

    [Fact]
    public void SendOrderInDebugPrintsTheWholeXmlAndSendsNothing()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is restored in finally, so a failing call can't leave later tests writing
        // into this StringWriter.
        Console.SetOut(output);
        try
        {
            Read("K4").SendOrder(debug: true);
        }
        finally
        {
            Console.SetOut(console);
        }

        var text = output.ToString();
        // The header line must end with \r\n on every platform, while the end of the output is
        // checked against Environment.NewLine.
        Assert.StartsWith("File: Order-129420-K4.xml\r\n<?xml", text);
        Assert.EndsWith("</xml_bestellung>" + Environment.NewLine, text);
        // The XML starts at the first '<', and all 30 positions of K4 must be printed.
        Assert.Equal(30, XDocument.Parse(text.Substring(text.IndexOf('<'))).Descendants("bestellposition").Count());
    }

    [Fact]
    public void SendOrderUploadsToTheFolderOrTheLoginDirectory()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "orders"));
        // Binding to port 0 lets the system pick a free port, which is then released for the
        // server to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Needs python3 with pyftpdlib at /usr/bin. -w allows uploads, -d makes root the login
        // directory, and -u and -P match the credentials in Read.
        using var server = Process.Start("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d {root} -u edi -P secret");
        try
        {
            // Waits for the server to accept connections, retrying up to 100 times at 100 ms
            // apart. On the 101st failure the filter is false, so the SocketException ends the
            // test.
            for (var i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
            var local = Directory.CreateTempSubdirectory().FullName;
            // With the folder "orders" the file must land in root/orders; with null it must land
            // in root itself.
            foreach (var folder in new[] { "orders", null })
            {
                var order = Read("K1", $"ftp://127.0.0.1:{port}", folder);
                order.SendOrder(debug: false);
                // The uploaded bytes must equal what ToFile writes with its default settings.
                order.ToFile(local);
                Assert.Equal(File.ReadAllBytes(Path.Combine(local, "Order-129420-K1.xml")),
                    File.ReadAllBytes(Path.Combine(root, folder ?? "", "Order-129420-K1.xml")));
            }
        }
        finally
        {
            server.Kill();
        }
    }
}
