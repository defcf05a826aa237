using System;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.DutDrivers.MBO;

// The M9430x module driver on the instrument stand-in.
var m9430xIO = new StandaloneDirectIO();
// ModelNumber reads the colon-prefixed card data query and turns the code in its third field into
// a model name.
m9430xIO.Replies[":SERV:CARD:DATA? 'RFIO'"] = "RFIO,3,M943063009,SN0001";
m9430xIO.Replies["SERVice:CALibrate:SOURce:LATCh? \"Source UseRfGainCorrection\""] = "1";
// The size reply of 3 is what makes GetCalArray ask for one row starting at 0 with 3 values, so
// the row key must carry those numbers.
m9430xIO.Replies["SERVice:CALibrate:SOURce:CAL:ARRay:SIZE? \"Source_IQ_BOOST\""] = "3";
m9430xIO.Replies["SERVice:CALibrate:SOURce:CAL:ROW? \"Source_IQ_BOOST\",0,3"] = "1500,2250,-500";
var m9430x = new M9430xDutDriver(m9430xIO);
Console.WriteLine("M9430x model: " + m9430x.ModelNumber);
m9430x.UseTxRfGainCorrection = true;
Console.WriteLine("M9430x RF gain correction: " + m9430x.UseTxRfGainCorrection);
m9430x.RfPathSettingTx = "2";
Console.WriteLine("M9430x transmit path: " + m9430x.RfPathSettingTx);
Console.WriteLine("M9430x Source_IQ_BOOST: " + string.Join(", ", m9430x.GetCalArray("Source_IQ_BOOST")));
Console.WriteLine("M9430x lines sent:");
// Sent also holds queries and the *OPC? lines the driver adds, in the order they went out.
m9430xIO.Sent.ForEach(line => Console.WriteLine("  " + line));

// The signal-source module driver on another stand-in.
var extIO = new StandaloneDirectIO();
extIO.Replies["*IDN?"] = "Vendor,EXT-SRC,SN0002,B.01.00";
extIO.Replies["SERVice:CALibrate:SOURce:CAL:ARRay:SIZE? \"SRC_ATTEN_FLATNESS\""] = "2";
extIO.Replies["SERVice:CALibrate:SOURce:CAL:ROW? \"SRC_ATTEN_FLATNESS\",0,2"] = "250,-750";
var ext = new ExtDutDriver(extIO);
Console.WriteLine("Ext model: " + ext.ModelNumber);
ext.WriteLatch("SRCC OFFSET_DAC_I", "42.5");
Console.WriteLine("Ext SRCC OFFSET_DAC_I: " + ext.ReadLatch("SRCC OFFSET_DAC_I"));
ext.RfPathSetting = ExtRfPath.RFOUT;
Console.WriteLine("Ext RF path: " + ext.RfPathSetting);
Console.WriteLine("Ext SRC_ATTEN_FLATNESS: " + string.Join(", ", ext.GetCalArray("SRC_ATTEN_FLATNESS")));
Console.WriteLine("Ext lines sent:");
extIO.Sent.ForEach(line => Console.WriteLine("  " + line));
