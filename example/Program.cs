/*
 * Reads the Navision order numbered by the first argument, then writes it to a directory or calls
 * SendOrder, which uploads only in send mode; a missing order, or one without item lines, prints
 * its error and exits with 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Misadex.RotyreEDI;

// Usage: ORDERNO print | ORDERNO file DIR | ORDERNO send ftp://HOST:PORT USER PASSWORD [FOLDER]
var sending = args[1] == "send";
var control = sending
    ? new OrderControl(args[2], args[3], args[4], args.Length > 5 ? args[5] : null)
    : new OrderControl(null, null, null, null);
Order order;
try
{
    order = control.FromNavisionOrder(args[0]);
}
catch (Exception e) when (e is KeyNotFoundException || e is RowNotInTableException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

if (args[1] == "file")
{
    order.ToFile(args[2]);
}
else
{
    order.SendOrder(debug: !sending);
}
return 0;
