// Stand-in for the Labrador web server's MIB script for the printer stand-in (sysObjectID 1.3.6.1.4.1.2435.2.3.9.1):
// reads the Printer-MIB prtMarkerLifeCount into a meter and the mono meter.
set total OID 1.3.6.1.2.1.43.10.2.1.4.1.1
setMeter Total total
monoMeter total
