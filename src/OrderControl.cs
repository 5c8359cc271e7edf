/*
 * Builds a Rotyre order from a purchase order in the Navision database, then writes it as XML to
 * the console, an FTP server or a local folder. OrderControl holds FTP settings and, in
 * FromNavisionOrder, runs three Dapper queries for the delivery address, item lines and car-info
 * lines. It fills one bestellung row, one details row, one delivery address row and one
 * bestellposition row per item line into an Order. Every row is tied to the others by
 * bestellung_Id 1. The returned Order keeps the same FTP settings, and SendOrder or ToFile
 * serialises it through WriteXml.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Dapper;
using Eurowheels.Datalayer.Model;
using FluentFTP;
using TypeExtensions;

namespace Misadex.RotyreEDI
{
    public class OrderControl
    {
        private readonly string _ftpServer;
        private readonly string _username;
        private readonly string _password;
        private readonly string _ftpFolder;

        /// <summary>
        /// Only stores the FTP settings; they are handed unchanged to each Order that
        /// FromNavisionOrder creates.
        /// </summary>
        public OrderControl (string ftpServer, string username, string password, string ftpFolder)
        {
            _ftpServer = ftpServer;
            _username = username;
            _password = password;
            _ftpFolder = ftpFolder;
        }

        /// <summary>
        /// Throws KeyNotFoundException when no header row matches orderNo, and
        /// RowNotInTableException when it has no type 2 lines; SingleOrDefault also throws if the
        /// header query returns more than one row.
        /// </summary>
        public Order FromNavisionOrder (string orderNo)
        {
            using (var dataContext = new EurowheelsDataContext())
            {
                var order = dataContext.Connection.Query<purchDelivery>(sqlGetDeliveryInfo, new
                    {
                        orderNo = orderNo
                    }).SingleOrDefault();
                if (order != null)
                {
                    // The replacement runs only on a found header, so it must stay ahead of the
                    // null check that follows.
                    StringReplacer.ReplaceAllStringsInObject(order, StringReplacer.DanishChars);
                }

                if (order == null)
                {
                    throw new KeyNotFoundException("Cannot find order with id " + orderNo);
                }

                // The creditor number feeds the supplier item lookup in sqlGetPurchLines, so
                // SupplierItemNo comes only from references of type 2 for that creditor.
                var purchLines = dataContext.Connection.Query<purchLineRow>(sqlGetPurchLines, new
                {
                    orderNo = orderNo,
                    creditorNo = "89872996"
                })
                    .ToList();

                var carInfoLines = dataContext.Connection.Query<carInfoLine>(sqlGetCarInfoLines, new {orderNo = orderNo})
                    .ToList();

                // Checked only after both line queries have run, so an order with car-info lines
                // but no item lines still fails here.
                if (purchLines.Count == 0)
                {
                    throw new RowNotInTableException("No orderlines found for order " + orderNo);
                }

                var o = new Order(_ftpServer, _username, _password, _ftpFolder);
                var bestellung = o.bestellung.NewbestellungRow();
                bestellung.kundeid = "129420";
                // Every row added below uses this same id 1, which ties the address and positions
                // to this single bestellung row.
                bestellung.bestellung_Id = 1;
                o.bestellung.AddbestellungRow(bestellung);
                var bestellungdetails = o.bestellungdetails.NewbestellungdetailsRow();
                bestellungdetails.id = orderNo;
                bestellungdetails.datum_uhrzeit = DateTime.UtcNow;
                bestellungdetails.bestellung_Id = 1;
                o.bestellungdetails.AddbestellungdetailsRow(bestellungdetails);
                var lieferanschrift = o.lieferanschrift.NewlieferanschriftRow();
                lieferanschrift.fiLieferadresse = null;
                lieferanschrift.firma = order.DeliveryName;
                lieferanschrift.mitarbeiter = order.DeliveryName2;
                lieferanschrift.strasse = order.DeliveryAddress;
                lieferanschrift.plz = order.DeliveryZipcode;
                lieferanschrift.ort = order.DeliveryCity;
                // Uppercases before trimming, so " de " becomes "DE", while null, empty or blank
                // values fall back to "DK".
                lieferanschrift.land = string.IsNullOrWhiteSpace(order.DeliveryCountry)
                    ? "DK"
                    : order.DeliveryCountry.ToUpperInvariant().Trim();
                lieferanschrift.bestellung_Id = 1;
                o.lieferanschrift.AddlieferanschriftRow(lieferanschrift);

                // Positions are numbered 1, 2, 3 in the order the database returns the lines;
                // sqlGetPurchLines has no ORDER BY.
                int counter = 1;
                foreach (var line in purchLines)
                {
                    var orderLine = o.bestellposition.NewbestellpositionRow();
                    var carNotes = carInfoLines
                        // find carInfolines that follow the current line, within 10000 line numbers
                        .Where(carInfo => carInfo.LineNo > line.LineNo && carInfo.LineNo < (line.LineNo + 10000))
                        .OrderBy(carInfo => carInfo.LineNo)
                        .Select(carInfo => carInfo.Description)
                        .ToList();
                    orderLine.nr = counter++;
                    orderLine.rotyreid = line.SupplierItemNo;
                    // The same description text fills both the size and the manufacturer/profile
                    // fields.
                    orderLine.reifengroesse = line.Description;
                    orderLine.hersteller_profil = line.Description;
                    orderLine.ean = line.EAN;
                    orderLine.herstellerartikelnummer = line.ManufacturerItemNo;
                    orderLine.anzahl = line.Qty;
                    orderLine.preis = line.PurchPrice;
                    // Notes are joined in line number order, so descriptions "Audi A4" and "2015"
                    // give "Audi A4, 2015"; with no notes the field is an empty string, not null.
                    orderLine.autoinformationen = carNotes.Count > 0 ? String.Join(", ", carNotes) : "";
                    orderLine.bestellung_Id = 1;
                    o.bestellposition.AddbestellpositionRow(orderLine);
                }

                return o;
            }
        }

        /// <summary>
        /// Reads the delivery address of the purchase header with Bilagstype 1; the column aliases
        /// match the purchDelivery properties Dapper maps into.
        /// </summary>
        private const string sqlGetDeliveryInfo = @"
select 
	k.Leveringsnavn [DeliveryName], 
	k.[Leveringsnavn 2] [DeliveryName2], 
	k.Leveringsadresse [DeliveryAddress], 
	k.Leveringspostnr_ [DeliveryZipcode], 
	k.Leveringsby [DeliveryCity], 
	k.Leveringslandekode [DeliveryCountry]
from EW$Købshoved k
where k.Nummer = @orderNo
and k.Bilagstype = 1";
        
        /// <summary>
        /// Returns only Type 2 lines. Each reference subquery takes the top 1 match and isnull
        /// turns a missing one into ''. Qty is cast to int, which drops any fraction.
        /// ManufacturerItemNo also needs a type 4 reference whose type number equals the item's
        /// Producent, taken through the left join on EW$Vare.
        /// </summary>
        private const string sqlGetPurchLines = @"
;with cteEan as (
	select distinct ref.Varenr_, ref.Varereferencenr_
	from EW$Varereference ref
	where ref.Varereferencetypenr_ = 'EAN13'
	and ref.Varereferencetype = 3
	and ref.[Annuller stregkode] = 0
)
, cteLevVarenr as (
	select distinct ref.Varenr_, ref.Varereferencenr_
	from EW$Varereference ref
	where ref.Varereferencetypenr_ = @creditorNo
	and ref.Varereferencetype = 2
)
, cteProdVarenr as (
	select distinct ref.Varenr_, ref.Varereferencetypenr_, ref.Varereferencenr_
	from EW$Varereference ref
	where ref.Varereferencetype = 4
)
select
 k.Linjenr_ [LineNo],
 k.Nummer [ItemNo],
 k.Beskrivelse [Description],
 cast(k.Antal as int) [Qty],
 cast(k.Købspris as money) [PurchPrice],
 isnull((select top 1 ean.Varereferencenr_ from cteEan ean where ean.Varenr_ = k.Nummer and k.[Type] = 2),'') [EAN],
 isnull((select top 1 levVarenr.Varereferencenr_ from cteLevVarenr levVarenr where levVarenr.Varenr_ = k.Nummer and k.[Type] = 2),'') [SupplierItemNo],
 isnull((select top 1 prodVarenr.Varereferencenr_ from cteProdVarenr prodVarenr where prodVarenr.Varenr_ = k.Nummer and prodVarenr.Varereferencetypenr_ = v.Producent and k.[Type] = 2),'') [ManufacturerItemNo]
from EW$Købslinje k
left outer join EW$Vare v
	on v.Nummer = k.Nummer
where k.Bilagsnr_ = @orderNo
and k.Bilagstype = 1
and k.[Type] = 2";
        
        /// <summary>
        /// Selects the Type 0 text lines whose line number ends in 51, 52 or 53, for example 10051;
        /// FromNavisionOrder attaches them to the preceding item line.
        /// </summary>
        private const string sqlGetCarInfoLines = @"
select
 k.Linjenr_ [LineNo],
 k.Beskrivelse [Description]
from EW$Købslinje k
where 1=1
and k.Bilagsnr_ = @orderNo 
and right(cast(k.Linjenr_ as varchar(50)), 2) in ('51','52','53')
and k.Bilagstype = 1
and k.[Type] = 0";
        
        
        private class purchDelivery
        {
            public string DeliveryName { get; set; }
            public string DeliveryName2 { get; set; }
            public string DeliveryAddress { get; set; }
            public string DeliveryZipcode { get; set; }
            public string DeliveryCity { get; set; }
            public string DeliveryCountry { get; set; }
        }

        private class purchLineRow
        {
            public int LineNo { get; set; }
            public string ItemNo { get; set; }
            public string Description { get; set; }
            public int Qty { get; set; }
            public decimal PurchPrice { get; set; }
            public string EAN { get; set; }
            public string SupplierItemNo{ get; set; }
            public string ManufacturerItemNo { get; set; }
        }

        private class carInfoLine
        {
            public int LineNo { get; set; }
            public string Description { get; set; }
        }
    }

    /// <summary>
    /// Subclasses xml_bestellung and keeps the FTP settings from OrderControl, so the filled order
    /// can be sent without being passed the settings again.
    /// </summary>
    public class Order : xml_bestellung
    {
        private readonly string _ftpServer;
        private readonly string _username;
        private readonly string _password;
        private readonly string _ftpFolder;

        /// <summary>
        /// Internal, so outside this assembly an Order is obtained only through FromNavisionOrder.
        /// </summary>
        internal Order(string ftpServer, string username, string password, string ftpFolder)
        {
            _ftpServer = ftpServer;
            _username = username;
            _password = password;
            _ftpFolder = ftpFolder;
        }

        /// <summary>
        /// Expects at least one bestellung and one bestellungdetails row; with kundeid 129420 and
        /// order PO100 the file is named Order-129420-PO100.xml. With debug true the XML is only
        /// printed and nothing is uploaded.
        /// </summary>
        public void SendOrder(bool debug, bool emitBom = false)
        {
            var filename = "Order-" + this.bestellung[0].kundeid + "-" + this.bestellungdetails[0].id + ".xml";
            string text;
            var encoding = new UTF8Encoding(emitBom);
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings()
                {
                    Indent = true,
                    Encoding = encoding,
                    OmitXmlDeclaration = false
                }))
                {
                    w.WriteStartDocument();
                    this.WriteXml(w);
                    // Flushing the writer pushes its buffered output into ms; without it ToArray
                    // could return a partial document.
                    w.Flush();
                    ms.Flush();
                    text = encoding.GetString(ms.ToArray());
                    if (debug)
                    {
                        Console.WriteLine("File: " + filename + "\r\n" + text);
                    }
                    else
                    {
                        var c = FtpFactory.GetClient(new Uri(_ftpServer), _username, _password);
                        // A blank folder leaves the client in its default working directory.
                        if (!String.IsNullOrWhiteSpace(_ftpFolder))
                        {
                            c.SetWorkingDirectory(_ftpFolder);
                        }
                        c.Upload(ms, filename);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the same XML as SendOrder into the directory given by path; File.Create replaces
        /// an existing file of that name.
        /// </summary>
        public void ToFile(string path, bool emitBom = false)
        {
            var filename = "Order-" + this.bestellung[0].kundeid + "-" + this.bestellungdetails[0].id + ".xml";
            var encoding = new UTF8Encoding(emitBom);
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings()
                {
                    Indent = true,
                    Encoding = encoding,
                    OmitXmlDeclaration = false
                }))
                {
                    w.WriteStartDocument();
                    this.WriteXml(w);
                    w.Flush();
                    ms.Flush();
                    // Rewinding is required because CopyTo copies from the current position, which
                    // is at the end after writing; without it the file would be empty.
                    ms.Position = 0;
                    using (var f = File.Create(Path.Combine(path, filename)))
                    {
                        ms.CopyTo(f);
                        f.Flush();
                        f.Close();
                    }
                }
            }
        }
    }
}
