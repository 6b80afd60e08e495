#!/usr/bin/env bash
# Stand-in photo printer: a CUPS printer "Foto" (cups-pdf) with the layouts' papers, 4x6 and 2x6 in,
# made the default printer. It starts CUPS if needed; running it again does no harm.
set -euo pipefail
pgrep -x cupsd >/dev/null || cupsd
ppd=$(mktemp)
size() { echo "\"<</PageSize[$1 432]/ImagingBBox null>>setpagedevice\""; }
sed -e "/^\*PageSize A4\//a *PageSize 4x6/4x6: $(size 288)\n*PageSize 2x6/2x6: $(size 144)" \
    -e "/^\*PageRegion A4\//a *PageRegion 4x6/4x6: $(size 288)\n*PageRegion 2x6/2x6: $(size 144)" \
    -e '/^\*ImageableArea A4\//a *ImageableArea 4x6/4x6: "0 0 288 432"\n*ImageableArea 2x6/2x6: "0 0 144 432"' \
    -e '/^\*PaperDimension A4\//a *PaperDimension 4x6/4x6: "288 432"\n*PaperDimension 2x6/2x6: "144 432"' \
    /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd > "$ppd"
lpadmin -p Foto -E -v cups-pdf:/ -P "$ppd"
lpadmin -d Foto
rm "$ppd"
