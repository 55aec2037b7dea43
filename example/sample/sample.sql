-- The shipped sample: settings, the salesman of terminal 1, and records for each job.
INSERT INTO MSPAR (PARNOM, PARVAL) VALUES
 ('CFGToPCServer', '.'), ('CFGToPCDBSistema', 'erp'), ('CFGToPCUserName', 'sa'), ('CFGToPCPassword', 'sa'),
 ('CFGToPCETIUser', 'admin'), ('CFGToPCETIPass', 'admin'), ('CFGEmpresa', 'DEMO'),
 ('CFGExercicio', char(2) || '[YEAR]' || char(2)), ('CFGSeccaoGeral', '1'), ('CFGMoedaDefault', 'EUR'),
 ('CFGCondVendDefault', 'PP'), ('CFGFormaPagDefault', 'NUM'), ('CFGNumDocsCacheETI', '0'), ('CFGNovoCliVend', '1');

INSERT INTO MSUSR (USRTER, USRZona, USRSubZona, USRACL, USRContaCheque, USRContaNumer, USRContaOutros, USRTecnico) VALUES
 (1, 'N', 'N1', '1' || char(7) || 'V1' || char(7) || 'A2' || char(7) || 'A1', 'CHQ', 'CX', 'OUT', '1');

INSERT INTO CLI (CLICOD, CLINOM, CLIMOR, CLILOC, CLICPT, CLINCT, CLICVD, CLIACL) VALUES
 ('1', 'Cliente Exemplo', 'Rua Direita 1', 'Porto', '4000-001', '501234567', 'PP', char(7) || char(7) || char(7) || char(7) || char(7) || char(7) || char(7) || char(7) || char(7) || '3');
