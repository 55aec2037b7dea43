-- The shipped sample: settings, the salesman of terminal 1, and records for each job.
INSERT INTO MSPAR (PARNOM, PARVAL) VALUES
 ('CFGToPCServer', '.'), ('CFGToPCDBSistema', 'erp'), ('CFGToPCUserName', 'sa'), ('CFGToPCPassword', 'sa'),
 ('CFGToPCETIUser', 'admin'), ('CFGToPCETIPass', 'admin'), ('CFGEmpresa', 'DEMO'),
 ('CFGExercicio', char(2) || '[YEAR]' || char(2)), ('CFGSeccaoGeral', '1'), ('CFGMoedaDefault', 'EUR'),
 ('CFGCondVendDefault', 'PP'), ('CFGFormaPagDefault', 'NUM'), ('CFGNumDocsCacheETI', '0'), ('CFGNovoCliVend', '1');

INSERT INTO MSUSR (USRTER, USRZona, USRSubZona, USRACL, USRContaCheque, USRContaNumer, USRContaOutros, USRS50CCodCaixa, USRTecnico) VALUES
 (1, 'N', 'N1', '1' || char(7) || 'V1' || char(7) || 'A2' || char(7) || 'A1', 'CHQ', 'CX', 'OUT', 'CX', '1');

INSERT INTO CLI (CLICOD, CLINOM, CLIMOR, CLILOC, CLICPT, CLINCT, CLICVD, CLIACL) VALUES
 ('1', 'Cliente Exemplo', 'Rua Direita 1', 'Porto', '4000-001', '501234567', 'PP', char(7) || char(7) || char(7) || char(7) || char(7) || char(7) || char(7) || char(7) || char(7) || '3');
INSERT INTO CLI (CLICOD, CLINOM, CLIMOR, CLILOC, CLINCT) VALUES ('F.50', 'Fornecedor Exemplo', 'Av. Central 9', 'Braga', '502345678');
INSERT INTO CNT (CNTCID, CNTCLI, CNTNOM, CNTCRG, CNTTEL, CNTEML) VALUES ('1', '1', 'Ana Costa', 'Compras', '220000000', 'ana@exemplo.pt');
INSERT INTO LCE (LCECOD, LCELCE, LCENOM, LCEMOR, LCELOC, LCECPT) VALUES ('1', '1', 'Armazém Norte', 'Rua B 2', 'Maia', '4470-001');

-- Document types (DOCCateg: 2 customer order, 3 sales, 4 stock, 5 purchase, 6 supplier order).
INSERT INTO MSDOC (DOCMSS, DOCERP, DOCCateg, DOCArmazem, DOCDirection, DOCRegulDoc) VALUES
 ('FT', 'FAC', '3', '', '2', '2'), ('EC', 'ECL', '2', '', '2', '2'), ('TS', 'TRF', '4', '2', '2', ''),
 ('CP', 'VFA', '5', '', '3', ''), ('EF', 'EFO', '6', '', '3', '');

-- An invoice: two lines (23% with 10% off, 6% with 2.00 off the line), one lot, cash and cheque.
INSERT INTO DCC (DCCEXR, DCCTPD, DCCSER, DCCNDC, DCCCLI, DCCNOM, DCCNCT, DCCDTA, DCCHOR, DCCTDC, DCCSIG, DCCSIV, DCCACL) VALUES
 ('2026', 'FT', 'A', '1', '1', 'Cliente Exemplo', '501234567', '20260110', '1030', '41.22', 'QUJD', '1', replace('|||||||||||||||||||||||||||||||||||||3', '|', char(7)));
INSERT INTO DCL (DCLEXR, DCLTPD, DCLSER, DCLNDC, DCLLIN, DCLART, DCLDSA, DCLQTD, DCLPRU, DCLIVA, DCLTDC, DCLVD1) VALUES
 ('2026', 'FT', 'A', '1', '1', 'A1', 'Parafuso', '2', '10', '3', '10', ''),
 ('2026', 'FT', 'A', '1', '2', 'B2', 'Livro', '1', '20', '1', '', '2');
INSERT INTO DCT (DCTEXR, DCTTPD, DCTSER, DCTNDC, DCTLIN, DCTLOT, DCTQTD) VALUES ('2026', 'FT', 'A', '1', '1', 'L1', '2');
INSERT INTO DCP (DCPEXR, DCPTPD, DCPSER, DCPNDC, DCPTIP, DCPVLD, DCPVLC, DCPBAN, DCPNMC, DCPDTC) VALUES
 ('2026', 'FT', 'A', '1', 'NUM', '20', '', '', '', ''), ('2026', 'FT', 'A', '1', 'CHQ', '', '21.22', 'BCP', '123', '20260115');

-- A customer order of 3 x A1 at 10 (23%).
INSERT INTO DCC (DCCEXR, DCCTPD, DCCSER, DCCNDC, DCCCLI, DCCDTA, DCCTDC, DCCACL) VALUES
 ('2026', 'EC', 'A', '1', '1', '20260105', '36.9', replace('|||||||||||||||||||||||||||||||||||||3', '|', char(7)));
INSERT INTO DCL (DCLEXR, DCLTPD, DCLSER, DCLNDC, DCLLIN, DCLART, DCLDSA, DCLQTD, DCLPRU, DCLIVA) VALUES
 ('2026', 'EC', 'A', '1', '1', 'A1', 'Parafuso', '3', '10', '3');

-- A purchase from supplier 50: 5 x A1 at 6 (23%) with a lot, paid in cash.
INSERT INTO DCC (DCCEXR, DCCTPD, DCCSER, DCCNDC, DCCCLI, DCCDTA, DCCTDC) VALUES ('2026', 'CP', 'A', '1', 'F.50', '20260112', '36.9');
INSERT INTO DCL (DCLEXR, DCLTPD, DCLSER, DCLNDC, DCLLIN, DCLART, DCLDSA, DCLQTD, DCLPRU) VALUES ('2026', 'CP', 'A', '1', '1', 'A1', 'Parafuso', '5', '6');
INSERT INTO DCT (DCTEXR, DCTTPD, DCTSER, DCTNDC, DCTLIN, DCTLOT, DCTQTD) VALUES ('2026', 'CP', 'A', '1', '1', 'LC1', '5');
INSERT INTO DCP (DCPEXR, DCPTPD, DCPSER, DCPNDC, DCPTIP, DCPVLD, DCPNMC) VALUES ('2026', 'CP', 'A', '1', 'NUM', '36.9', 'R1');

-- A supplier order to supplier 50: 10 x A1 at 6 (23%) with a lot.
INSERT INTO DCC (DCCEXR, DCCTPD, DCCSER, DCCNDC, DCCCLI, DCCDTA, DCCTDC) VALUES ('2026', 'EF', 'A', '1', 'F.50', '20260103', '73.8');
INSERT INTO DCL (DCLEXR, DCLTPD, DCLSER, DCLNDC, DCLLIN, DCLART, DCLDSA, DCLQTD, DCLPRU, DCLIVA) VALUES ('2026', 'EF', 'A', '1', '1', 'A1', 'Parafuso', '10', '6', '3');
INSERT INTO DCT (DCTEXR, DCTTPD, DCTSER, DCTNDC, DCTLIN, DCTLOT, DCTQTD) VALUES ('2026', 'EF', 'A', '1', '1', 'LF1', '10');

-- A stock transfer of 4 x A1 (lot L9) from warehouse A1 to A2.
INSERT INTO DCC (DCCEXR, DCCTPD, DCCSER, DCCNDC, DCCDTA, DCCARO, DCCARD) VALUES ('2026', 'TS', 'A', '1', '20260114', 'A1', 'A2');
INSERT INTO DCL (DCLEXR, DCLTPD, DCLSER, DCLNDC, DCLLIN, DCLART, DCLQTD) VALUES ('2026', 'TS', 'A', '1', '1', 'A1', '4');
INSERT INTO DCT (DCTEXR, DCTTPD, DCTSER, DCTNDC, DCTLIN, DCTLOT, DCTQTD) VALUES ('2026', 'TS', 'A', '1', '1', 'L9', '4');

-- A receipt settling the invoice FT A/1 in cash, and an expense paid to supplier 50.
INSERT INTO MSDOC (DOCMSS, DOCERP, DOCCateg) VALUES ('RC', 'REC', '7');
INSERT INTO RCC (RCCTPD, RCCSER, RCCNDC, RCCCLI, RCCDTA, RCCVLD, RCCACL) VALUES
 ('RC', 'A', '1', '1', '20260120', '0', replace('||||||||||||S', '|', char(7)));
INSERT INTO RCL (RCLTPD, RCLSER, RCLNDC, RCLDOT, RCLDOS, RCLDON, RCLDOE, RCLDDO, RCLVLO, RCLVLR) VALUES
 ('RC', 'A', '1', 'FT', 'A', '1', '2026', '20260110', '41.22', '41.22');
INSERT INTO RCP (RCPTPD, RCPSER, RCPNDC, RCPTIP, RCPVLD) VALUES ('RC', 'A', '1', 'NUM', '41.22');
INSERT INTO MSTER (TERTER, TERPAR, TERVAL) VALUES (1, 'DVS', 'S');
INSERT INTO DPS (DPSSER, DPSNUM, DPSDTA, DPSVLT, DPSDSC, DPSTDP, DPSACL) VALUES
 ('D', '1', '20260111', '15.5', 'Almoço', 'REF', replace('|50', '|', char(7)));

-- A service order "ORC.A1" 1 for customer 1 on new equipment EQ1, with two activities: one uses
-- 2 x A1 (a serial and a lot), the other 1.5 hours of the service SRV1.
INSERT INTO MSPAR (PARNOM, PARVAL) VALUES ('CFGFieldCodEstAbertoETI', 'ABE'), ('CFGFieldCodEstPendenteETI', 'PEN'),
 ('CFGFieldCodEstFechadoETI', 'FEC'), ('CFGFieldCodEstAnuladoETI', 'ANU'), ('CFGFieldCodTipoEquiETI', '1'),
 ('CFGFieldCodMarcaEquiETI', 'MRC'), ('CFGFieldCodModeloEquiETI', 'MOD'), ('CFGFieldCodTipoIntervencao', 'INT');
INSERT INTO SRV (SRVEXR, SRVSER, SRVNDC, SRVCLI, SRVSTP, SRVDPB, SRVDTR, SRVDTA, SRVHRA, SRVNOM, SRVSTS) VALUES
 ('1', 'ORC.A1', '1', '1', 'REP', 'Caldeira não liga', '20260115', '20260115', '0900', 'Cliente Exemplo', 'A');
INSERT INTO SEQ (SEQEXR, SEQSER, SEQNDC, SEQEQP, SEQEDI) VALUES ('1', 'ORC.A1', '1', 'EQ1', '20260101093000');
INSERT INTO SIT (SITEXR, SITSER, SITNDC, SITLIN, SITDSC, SITDTI, SITHRI, SITACL) VALUES
 ('1', 'ORC.A1', '1', '1', 'Substituir peças', '20260115', '0930', replace('|||||MAN', '|', char(7))),
 ('1', 'ORC.A1', '1', '2', 'Afinação', '20260115', '1100', '');
INSERT INTO SMT (SMTEXR, SMTSER, SMTNDC, SMTLEQ, SMTLIN, SMTART, SMTPUN, SMTQT2) VALUES
 ('1', 'ORC.A1', '1', 1, 1, 'A1', '10', '2'), ('1', 'ORC.A1', '1', 2, 1, 'SRV1', '25', '1.5');
INSERT INTO SLN (SLNEXR, SLNSER, SLNNDC, SLNLEQ, SLNLIN, SLNLIL, SLNNSR, SLNLOT) VALUES
 ('1', 'ORC.A1', '1', 1, 1, '1', 'SN-001', ''), ('1', 'ORC.A1', '1', 1, 1, '', '', 'LT1');
