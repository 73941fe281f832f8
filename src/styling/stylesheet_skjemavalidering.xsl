<?xml version="1.0" encoding="utf-8"?>
<!-- Lager leservennlig HTML av resultatet av skjemavalideringen (skjemavalideringResultat) -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:r="http://www.brilator.no/xmlstds/brilatorMelding_skjemavalideringResultat_1.1.xsd"
                exclude-result-prefixes="r">
  <xsl:output method="html" encoding="utf-8" indent="yes" />

  <xsl:template match="/r:skjemavalideringResultat">
    <html>
      <head>
        <meta charset="utf-8" />
        <title>Resultat av skjemavalidering av BRILATOR-melding</title>
        <style>
          body { font-family: sans-serif; font-size: 10pt; }
          table { border-collapse: collapse; }
          th, td { border: 1px solid #999; padding: 2px 4px; text-align: left; vertical-align: top; }
          th { background: #ddd; }
        </style>
      </head>
      <body>
        <h1>Resultat av skjemavalidering av BRILATOR-melding</h1>
        <h2>Metadata</h2>
        <table>
          <xsl:for-each select="r:metadata/@*">
            <tr><th><xsl:value-of select="name()" /></th><td><xsl:value-of select="." /></td></tr>
          </xsl:for-each>
        </table>
        <h2>Valideringsfeil (<xsl:value-of select="count(r:feilmeldinger/r:feilmelding)" />)</h2>
        <table>
          <tr>
            <th>Linje</th><th>Posisjon</th><th>Alvorlighet</th><th>Kodeverdifeil</th><th>Element</th>
            <th>Kjennetegn</th><th>Institusjon</th><th>Pasient</th><th>Henvisningsperiode</th>
            <th>Henvisning</th><th>Planlagt episode</th><th>Episode</th><th>Melding</th>
          </tr>
          <xsl:for-each select="r:feilmeldinger/r:feilmelding">
            <tr>
              <td><xsl:value-of select="@linje" /></td>
              <td><xsl:value-of select="@posisjon" /></td>
              <td><xsl:value-of select="@xmlValideringSeverity" /></td>
              <td><xsl:value-of select="@erKodeverdiRelatertFeil" /></td>
              <td><xsl:value-of select="@xmlElement" /></td>
              <td><xsl:value-of select="@kjennetegn" /></td>
              <td><xsl:value-of select="@institusjonID" /></td>
              <td><xsl:value-of select="@pasientNr" /></td>
              <td><xsl:value-of select="@henvisningsperiodeID" /></td>
              <td><xsl:value-of select="@henvisningID" /></td>
              <td><xsl:value-of select="@planlagtEpisodeID" /></td>
              <td><xsl:value-of select="@episodeID" /></td>
              <td><xsl:value-of select="@melding" /></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
