-- LOGISIMPLE database schema for MySQL/MariaDB: every table and column that the SQL in src/ uses.
-- Load it into an empty database: mariadb app_database < db/schema.sql

SET NAMES utf8mb4;

CREATE TABLE Clientes (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    TRK VARCHAR(50) NULL,
    Nome VARCHAR(150) NOT NULL,
    Documento VARCHAR(50) NULL,
    Telefone VARCHAR(30) NULL,
    Email VARCHAR(150) NULL,
    Endereco VARCHAR(255) NULL,
    CodigoPostal VARCHAR(20) NULL,
    Localidade VARCHAR(100) NULL,
    Pais VARCHAR(100) NULL,
    PessoaContacto VARCHAR(150) NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE Motoristas (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Nome VARCHAR(150) NOT NULL,
    CPF VARCHAR(30) NULL,
    Telefone VARCHAR(30) NULL,
    Endereco VARCHAR(255) NULL,
    NumeroCNH VARCHAR(50) NULL,
    CategoriaCNH VARCHAR(20) NULL,
    ValidadeCNH DATE NULL,
    Estado VARCHAR(20) NOT NULL DEFAULT 'Ativo'
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE Ajudantes (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Nome VARCHAR(150) NOT NULL,
    NIF VARCHAR(20) NULL,
    Telefone VARCHAR(30) NULL,
    Email VARCHAR(150) NULL,
    Morada VARCHAR(255) NULL,
    DataAdmissao DATE NULL,
    Estado VARCHAR(20) NOT NULL DEFAULT 'Ativo',
    Observacoes VARCHAR(500) NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE Veiculos (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Placa VARCHAR(20) NOT NULL,
    Marca VARCHAR(100) NULL,
    Modelo VARCHAR(100) NULL,
    Ano INT NULL,
    Cor VARCHAR(50) NULL,
    Capacidade DECIMAL(18,2) NULL,
    Estado VARCHAR(20) NOT NULL DEFAULT 'Ativo',
    TipoVeiculo VARCHAR(30) NULL,
    DataAfericaoTacografo DATE NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE Tarifas (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Nome VARCHAR(100) NOT NULL,
    Descricao VARCHAR(255) NULL,
    ValorBase DECIMAL(18,2) NOT NULL DEFAULT 0,
    ValorKm DECIMAL(18,4) NOT NULL DEFAULT 0,
    ValorKg DECIMAL(18,4) NOT NULL DEFAULT 0,
    IvaPercentual DECIMAL(5,2) NOT NULL DEFAULT 0,
    Ativa BOOLEAN NOT NULL DEFAULT TRUE,
    DataCriacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY UQ_Tarifas_Nome (Nome)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE Pedidos (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    ClienteId INT NULL,
    NumeroGuia VARCHAR(30) NULL,
    DestinatarioTRK VARCHAR(50) NULL,
    DataPedido DATE NOT NULL,
    DataExpedicao DATE NULL,
    JanelaHoraria VARCHAR(50) NULL,
    NomeExpedidor VARCHAR(150) NULL,
    MoradaExpedidor VARCHAR(255) NULL,
    CodigoPostalExpedidor VARCHAR(20) NULL,
    LocalidadeExpedidor VARCHAR(100) NULL,
    NomeDestinatario VARCHAR(150) NULL,
    MoradaDestinatario VARCHAR(255) NULL,
    CodigoPostalDestinatario VARCHAR(20) NULL,
    LocalidadeDestinatario VARCHAR(100) NULL,
    Estado VARCHAR(30) NULL,
    Observacoes TEXT NULL,
    TarifaId INT NULL,
    DistanciaKm DECIMAL(18,2) NULL,
    PesoFaturavel DECIMAL(18,3) NULL,
    ValorBase DECIMAL(18,2) NULL,
    ValorKm DECIMAL(18,4) NULL,
    ValorKg DECIMAL(18,4) NULL,
    ValorPortagens DECIMAL(18,2) NULL,
    DescontoPercentual DECIMAL(5,2) NULL,
    IvaPercentual DECIMAL(5,2) NULL,
    ValorTotal DECIMAL(18,2) NULL,
    Servico VARCHAR(100) NULL,
    Rota VARCHAR(150) NULL,
    Referencia VARCHAR(100) NULL,
    PortesCobranca VARCHAR(100) NULL,
    NIFExpedidor VARCHAR(20) NULL,
    TelefoneExpedidor VARCHAR(30) NULL,
    NIFDestinatario VARCHAR(20) NULL,
    TelefoneDestinatario VARCHAR(30) NULL,
    DataCarga DATETIME NULL,
    DataDescarga DATETIME NULL,
    CONSTRAINT FK_Pedidos_Clientes FOREIGN KEY (ClienteId) REFERENCES Clientes (Id),
    CONSTRAINT FK_Pedidos_Tarifas FOREIGN KEY (TarifaId) REFERENCES Tarifas (Id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE PedidoMercadorias (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    PedidoId INT NOT NULL,
    Descricao VARCHAR(500) NULL,
    Quantidade DECIMAL(18,3) NOT NULL DEFAULT 1,
    Peso DECIMAL(18,3) NULL,
    Comprimento DECIMAL(18,3) NULL,
    Largura DECIMAL(18,3) NULL,
    Altura DECIMAL(18,3) NULL,
    Volume DECIMAL(18,6) NULL,
    TipoEmbalagem VARCHAR(100) NULL,
    Notas VARCHAR(500) NULL,
    KEY IX_PedidoMercadorias_PedidoId (PedidoId),
    CONSTRAINT FK_PedidoMercadorias_Pedidos FOREIGN KEY (PedidoId) REFERENCES Pedidos (Id) ON DELETE CASCADE
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE Rotas (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    MotoristaId INT NULL,
    AjudanteId INT NULL,
    VeiculoId INT NULL,
    ReboqueId INT NULL,
    DataRota DATE NULL,
    Estado VARCHAR(30) NULL,
    Valor DECIMAL(18,2) NULL,
    Observacoes VARCHAR(300) NULL,
    Origem VARCHAR(150) NULL,
    Destino VARCHAR(150) NULL,
    Distancia DECIMAL(18,2) NULL,
    TempoEstimado VARCHAR(50) NULL,
    CONSTRAINT FK_Rotas_Motoristas FOREIGN KEY (MotoristaId) REFERENCES Motoristas (Id),
    CONSTRAINT FK_Rotas_Ajudantes FOREIGN KEY (AjudanteId) REFERENCES Motoristas (Id),
    CONSTRAINT FK_Rotas_Veiculos FOREIGN KEY (VeiculoId) REFERENCES Veiculos (Id),
    CONSTRAINT FK_Rotas_Reboques FOREIGN KEY (ReboqueId) REFERENCES Veiculos (Id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE RotaPedidos (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    RotaId INT NOT NULL,
    PedidoId INT NOT NULL,
    Ordem INT NULL,
    KEY IX_RotaPedidos_RotaId (RotaId),
    KEY IX_RotaPedidos_PedidoId (PedidoId)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE Fretes (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    ClienteId INT NOT NULL,
    MotoristaId INT NOT NULL,
    VeiculoId INT NOT NULL,
    RotaId INT NOT NULL,
    DataFrete DATE NOT NULL,
    Valor DECIMAL(18,2) NOT NULL DEFAULT 0,
    Status VARCHAR(30) NULL,
    CONSTRAINT FK_Fretes_Clientes FOREIGN KEY (ClienteId) REFERENCES Clientes (Id),
    CONSTRAINT FK_Fretes_Motoristas FOREIGN KEY (MotoristaId) REFERENCES Motoristas (Id),
    CONSTRAINT FK_Fretes_Veiculos FOREIGN KEY (VeiculoId) REFERENCES Veiculos (Id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE InspecoesVeiculos (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    VeiculoId INT NOT NULL,
    DataInspecao DATE NOT NULL,
    ProximaInspecao DATE NULL,
    Resultado VARCHAR(50) NULL,
    ValorInspecao DECIMAL(18,2) NULL,
    Observacoes VARCHAR(500) NULL,
    CONSTRAINT FK_InspecoesVeiculos_Veiculos FOREIGN KEY (VeiculoId) REFERENCES Veiculos (Id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE ManutencoesVeiculos (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    VeiculoId INT NOT NULL,
    DataManutencao DATE NOT NULL,
    Tipo VARCHAR(100) NULL,
    Quilometragem INT NULL,
    Custo DECIMAL(18,2) NULL,
    ProximaManutencao DATE NULL,
    Observacoes VARCHAR(500) NULL,
    CONSTRAINT FK_ManutencoesVeiculos_Veiculos FOREIGN KEY (VeiculoId) REFERENCES Veiculos (Id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE SegurosVeiculos (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    VeiculoId INT NOT NULL,
    Companhia VARCHAR(150) NULL,
    NumeroApolice VARCHAR(100) NULL,
    DataInicio DATE NULL,
    DataValidade DATE NULL,
    ValorAnual DECIMAL(18,2) NULL,
    Observacoes VARCHAR(500) NULL,
    CONSTRAINT FK_SegurosVeiculos_Veiculos FOREIGN KEY (VeiculoId) REFERENCES Veiculos (Id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE OficinaClientes (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Nome VARCHAR(150) NOT NULL,
    NIF VARCHAR(20) NULL,
    Telefone VARCHAR(30) NULL,
    Email VARCHAR(150) NULL,
    Morada VARCHAR(255) NULL,
    CodigoPostal VARCHAR(20) NULL,
    Localidade VARCHAR(100) NULL,
    Observacoes VARCHAR(500) NULL,
    Ativo BOOLEAN NOT NULL DEFAULT TRUE
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE OficinaViaturas (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Matricula VARCHAR(20) NOT NULL,
    Marca VARCHAR(100) NULL,
    Modelo VARCHAR(100) NULL,
    Ano INT NULL,
    Proprietario VARCHAR(150) NULL,
    NIF VARCHAR(20) NULL,
    Telefone VARCHAR(30) NULL,
    Email VARCHAR(150) NULL,
    Quilometragem INT NULL,
    Observacoes VARCHAR(500) NULL,
    Ativo BOOLEAN NOT NULL DEFAULT TRUE,
    OficinaClienteId INT NULL,
    UNIQUE KEY UQ_OficinaViaturas_Matricula (Matricula)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE OficinaManutencoes (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    OficinaViaturaId INT NOT NULL,
    DataEntrada DATE NOT NULL,
    DataSaida DATE NULL,
    Quilometragem INT NULL,
    Tipo VARCHAR(100) NULL,
    Descricao VARCHAR(500) NULL,
    Estado VARCHAR(30) NULL,
    ValorPecas DECIMAL(18,2) NOT NULL DEFAULT 0,
    ValorMaoObra DECIMAL(18,2) NOT NULL DEFAULT 0,
    ValorOutros DECIMAL(18,2) NOT NULL DEFAULT 0,
    ValorTotal DECIMAL(18,2) AS (ValorPecas + ValorMaoObra + ValorOutros) STORED,
    Faturada BOOLEAN NOT NULL DEFAULT FALSE,
    DataFaturacao DATETIME NULL,
    Observacoes VARCHAR(500) NULL,
    CONSTRAINT FK_OficinaManutencoes_Viaturas FOREIGN KEY (OficinaViaturaId) REFERENCES OficinaViaturas (Id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE OficinaManutencaoPecas (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    OficinaManutencaoId INT NOT NULL,
    Referencia VARCHAR(100) NULL,
    Descricao VARCHAR(255) NOT NULL,
    Quantidade DECIMAL(18,3) NOT NULL DEFAULT 1,
    PrecoUnitario DECIMAL(18,2) NOT NULL DEFAULT 0,
    Observacoes VARCHAR(500) NULL,
    KEY IX_OficinaManutencaoPecas_Manutencao (OficinaManutencaoId)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE OficinaOrcamentos (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    OficinaManutencaoId INT NOT NULL,
    OficinaClienteId INT NULL,
    NomeCliente VARCHAR(150) NULL,
    NIF VARCHAR(20) NULL,
    Telefone VARCHAR(30) NULL,
    Email VARCHAR(150) NULL,
    DataOrcamento DATE NOT NULL,
    Validade DATE NULL,
    Estado VARCHAR(30) NULL,
    Subtotal DECIMAL(18,2) NOT NULL DEFAULT 0,
    Desconto DECIMAL(18,2) NOT NULL DEFAULT 0,
    Observacoes VARCHAR(500) NULL
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE Financeiro (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Tipo VARCHAR(30) NOT NULL,
    Descricao VARCHAR(300) NULL,
    Valor DECIMAL(18,2) NOT NULL DEFAULT 0,
    DataLancamento DATE NOT NULL,
    Categoria VARCHAR(100) NULL,
    Origem VARCHAR(30) NULL,
    RotaId INT NULL,
    InspecaoVeiculoId INT NULL,
    ManutencaoVeiculoId INT NULL,
    SeguroVeiculoId INT NULL,
    OficinaManutencaoId INT NULL,
    UNIQUE KEY UQ_Financeiro_Inspecao (InspecaoVeiculoId),
    UNIQUE KEY UQ_Financeiro_Manutencao (ManutencaoVeiculoId),
    UNIQUE KEY UQ_Financeiro_Seguro (SeguroVeiculoId),
    KEY IX_Financeiro_RotaId (RotaId),
    KEY IX_Financeiro_OficinaManutencaoId (OficinaManutencaoId)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE Auditoria (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    UsuarioId INT NULL,
    NomeUsuario VARCHAR(150) NULL,
    Perfil VARCHAR(30) NULL,
    Modulo VARCHAR(100) NULL,
    Operacao VARCHAR(50) NULL,
    Descricao TEXT NULL,
    DataHora DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    Computador VARCHAR(100) NULL,
    KEY IX_Auditoria_DataHora (DataHora)
) DEFAULT CHARSET = utf8mb4;

-- Armazém: warehouses, aisles, positions and heights, and the locations built from them.

CREATE TABLE Armazens (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Codigo VARCHAR(20) NOT NULL,
    Nome VARCHAR(100) NOT NULL,
    Estado VARCHAR(20) NOT NULL DEFAULT 'Ativo',
    DataCriacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY UQ_Armazens_Codigo (Codigo)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE Corredores (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    ArmazemId INT NOT NULL,
    Codigo VARCHAR(20) NOT NULL,
    Descricao VARCHAR(100) NULL,
    Estado VARCHAR(20) NOT NULL DEFAULT 'Ativo',
    DataCriacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY UQ_Corredores_Armazem_Codigo (ArmazemId, Codigo),
    CONSTRAINT FK_Corredores_Armazens FOREIGN KEY (ArmazemId) REFERENCES Armazens (Id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE Posicoes (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    CorredorId INT NOT NULL,
    Numero INT NOT NULL,
    Descricao VARCHAR(100) NULL,
    Estado VARCHAR(20) NOT NULL DEFAULT 'Ativo',
    DataCriacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY UQ_Posicoes_Corredor_Numero (CorredorId, Numero),
    CONSTRAINT FK_Posicoes_Corredores FOREIGN KEY (CorredorId) REFERENCES Corredores (Id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE Alturas (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    PosicaoId INT NOT NULL,
    Numero INT NOT NULL,
    Descricao VARCHAR(100) NULL,
    Estado VARCHAR(20) NOT NULL DEFAULT 'Ativo',
    DataCriacao DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY UQ_Alturas_Posicao_Numero (PosicaoId, Numero),
    CONSTRAINT FK_Alturas_Posicoes FOREIGN KEY (PosicaoId) REFERENCES Posicoes (Id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE ArmazemLocalizacoes (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Armazem VARCHAR(50) NOT NULL,
    Corredor VARCHAR(20) NULL,
    Posicao INT NULL,
    Altura INT NULL,
    Codigo VARCHAR(50) NOT NULL,
    Descricao VARCHAR(150) NULL,
    Estado VARCHAR(20) NOT NULL DEFAULT 'Disponível',
    UNIQUE KEY UQ_ArmazemLocalizacoes_Codigo (Codigo)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE ArtigosArmazem (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Codigo VARCHAR(40) NOT NULL,
    Nome VARCHAR(150) NOT NULL,
    Estado VARCHAR(20) NOT NULL DEFAULT 'Ativo',
    UNIQUE KEY UQ_ArtigosArmazem_Codigo (Codigo)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE StockLocalizacoes (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    ArtigoId INT NOT NULL,
    LocalizacaoId INT NOT NULL,
    Quantidade DECIMAL(18,3) NOT NULL DEFAULT 0,
    StockMinimo DECIMAL(18,3) NOT NULL DEFAULT 0,
    DataAtualizacao DATETIME NULL,
    UNIQUE KEY UQ_StockLocalizacoes_Artigo_Localizacao (ArtigoId, LocalizacaoId),
    CONSTRAINT FK_StockLocalizacoes_Localizacoes FOREIGN KEY (LocalizacaoId) REFERENCES ArmazemLocalizacoes (Id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE MovimentosStock (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Tipo VARCHAR(20) NOT NULL,
    ArtigoId INT NOT NULL,
    LocalizacaoOrigemId INT NULL,
    LocalizacaoDestinoId INT NULL,
    Quantidade DECIMAL(18,3) NOT NULL,
    Observacao VARCHAR(250) NULL,
    Utilizador VARCHAR(100) NULL,
    DataMovimento DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE PedidoArmazem (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    PedidoId INT NOT NULL,
    LocalizacaoId INT NULL,
    Estado VARCHAR(30) NULL,
    DataEntrada DATETIME NULL,
    DataAtualizacao DATETIME NULL,
    UtilizadorAtualizacao VARCHAR(150) NULL,
    UNIQUE KEY UQ_PedidoArmazem_PedidoId (PedidoId)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE PedidoArmazemLocalizacoes (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    PedidoId INT NOT NULL,
    LocalizacaoId INT NOT NULL,
    QuantidadeVolumes INT NOT NULL DEFAULT 0,
    DataEntrada DATETIME NULL,
    DataAtualizacao DATETIME NULL,
    UtilizadorAtualizacao VARCHAR(150) NULL,
    KEY IX_PedidoArmazemLocalizacoes_PedidoId (PedidoId),
    CONSTRAINT FK_PedidoArmazemLocalizacoes_Localizacoes FOREIGN KEY (LocalizacaoId) REFERENCES ArmazemLocalizacoes (Id)
) DEFAULT CHARSET = utf8mb4;

CREATE TABLE PedidoArmazemMovimentos (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    PedidoId INT NOT NULL,
    TipoMovimento VARCHAR(30) NOT NULL,
    LocalizacaoOrigemId INT NULL,
    LocalizacaoDestinoId INT NULL,
    DataMovimento DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    Utilizador VARCHAR(150) NULL,
    Observacoes VARCHAR(500) NULL,
    KEY IX_PedidoArmazemMovimentos_PedidoId (PedidoId)
) DEFAULT CHARSET = utf8mb4;

-- Users: the password is kept only as its SHA-256 hash (lower-case hex); one flag per permission
-- of Sessao. Perfil is 'Administrador' or 'Utilizador'.

CREATE TABLE Usuarios (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Nome VARCHAR(150) NOT NULL,
    Utilizador VARCHAR(50) NOT NULL,
    SenhaHash CHAR(64) NOT NULL,
    Perfil VARCHAR(20) NOT NULL DEFAULT 'Utilizador',
    Ativo BOOLEAN NOT NULL DEFAULT TRUE,
    PermClientes BOOLEAN NOT NULL DEFAULT FALSE,
    PermPedidos BOOLEAN NOT NULL DEFAULT FALSE,
    PermMotoristas BOOLEAN NOT NULL DEFAULT FALSE,
    PermVeiculos BOOLEAN NOT NULL DEFAULT FALSE,
    PermOficina BOOLEAN NOT NULL DEFAULT FALSE,
    PermRotas BOOLEAN NOT NULL DEFAULT FALSE,
    PermFretes BOOLEAN NOT NULL DEFAULT FALSE,
    PermFinanceiro BOOLEAN NOT NULL DEFAULT FALSE,
    PermRelatorios BOOLEAN NOT NULL DEFAULT FALSE,
    PermBackup BOOLEAN NOT NULL DEFAULT FALSE,
    PermUsuarios BOOLEAN NOT NULL DEFAULT FALSE,
    PermClientesEditar BOOLEAN NOT NULL DEFAULT FALSE,
    PermClientesEliminar BOOLEAN NOT NULL DEFAULT FALSE,
    PermPedidosCriar BOOLEAN NOT NULL DEFAULT FALSE,
    PermPedidosEditar BOOLEAN NOT NULL DEFAULT FALSE,
    PermPedidosEliminar BOOLEAN NOT NULL DEFAULT FALSE,
    PermMercadoriasAlterar BOOLEAN NOT NULL DEFAULT FALSE,
    PermTarifasEditar BOOLEAN NOT NULL DEFAULT FALSE,
    PermRotasCriar BOOLEAN NOT NULL DEFAULT FALSE,
    PermRotasEditar BOOLEAN NOT NULL DEFAULT FALSE,
    PermMotoristasEditar BOOLEAN NOT NULL DEFAULT FALSE,
    PermVeiculosEditar BOOLEAN NOT NULL DEFAULT FALSE,
    PermArmazem BOOLEAN NOT NULL DEFAULT FALSE,
    PermArmazemEstrutura BOOLEAN NOT NULL DEFAULT FALSE,
    PermArmazemStock BOOLEAN NOT NULL DEFAULT FALSE,
    PermArmazemMovimentos BOOLEAN NOT NULL DEFAULT FALSE,
    PermArmazemInventario BOOLEAN NOT NULL DEFAULT FALSE,
    PermArmazemRelatorios BOOLEAN NOT NULL DEFAULT FALSE,
    UNIQUE KEY UQ_Usuarios_Utilizador (Utilizador)
) DEFAULT CHARSET = utf8mb4;

-- The first administrator: user admin, password admin (change it after the first login).
INSERT INTO Usuarios (
    Nome, Utilizador, SenhaHash, Perfil, Ativo, PermClientes, PermPedidos, PermMotoristas,
    PermVeiculos, PermOficina, PermRotas, PermFretes, PermFinanceiro, PermRelatorios,
    PermBackup, PermUsuarios, PermClientesEditar, PermClientesEliminar, PermPedidosCriar,
    PermPedidosEditar, PermPedidosEliminar, PermMercadoriasAlterar, PermTarifasEditar,
    PermRotasCriar, PermRotasEditar, PermMotoristasEditar, PermVeiculosEditar, PermArmazem,
    PermArmazemEstrutura, PermArmazemStock, PermArmazemMovimentos, PermArmazemInventario,
    PermArmazemRelatorios
) VALUES (
    'Administrador', 'admin', SHA2('admin', 256), 'Administrador', TRUE, TRUE, TRUE, TRUE, TRUE,
    TRUE, TRUE, TRUE, TRUE, TRUE, TRUE, TRUE, TRUE, TRUE, TRUE, TRUE, TRUE, TRUE, TRUE, TRUE,
    TRUE, TRUE, TRUE, TRUE, TRUE, TRUE, TRUE, TRUE, TRUE
);
