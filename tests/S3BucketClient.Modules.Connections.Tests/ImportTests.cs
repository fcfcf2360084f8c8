using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Connections.Application.Import;
using S3BucketClient.Modules.Connections.Application.Interactors;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.Security;

namespace S3BucketClient.Modules.Connections.Tests;

/// <summary>Importing connections from the AWS CLI, rclone, Cyberduck and FileZilla files under a home folder.</summary>
public sealed class ImportTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    private static void Write(string relativePath, string text)
    {
        var path = Path.Combine(Host.Home, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static string Bookmark(params (string Key, string Value)[] entries) =>
        """
        <?xml version="1.0" encoding="UTF-8"?>
        <!DOCTYPE plist PUBLIC "-//Apple//DTD PLIST 1.0//EN" "http://www.apple.com/DTDs/PropertyList-1.0.dtd">
        <plist version="1.0"><dict>
        """ + string.Concat(entries.Select(e => $"<key>{e.Key}</key><string>{e.Value}</string>")) + "</dict></plist>";

    [Fact]
    public async Task Import_finds_connections_of_each_tool_and_saves_the_ticked_ones_with_their_secrets()
    {
        using var services = Host.Start();
        Write(".aws/credentials", """
            [default]
            aws_access_key_id = AKIADEFAULT
            aws_secret_access_key = default-secret

            [dev]
            aws_access_key_id = AKIADEV
            aws_secret_access_key = dev-secret
            """);
        Write(".aws/config", """
            [default]
            region = eu-west-1

            [profile dev]
            region = us-east-1
            s3 =
                endpoint_url = http://127.0.0.1:9000
                addressing_style = path

            [profile sso]
            sso_session = corp
            """);
        Write(".config/rclone/rclone.conf", $"""
            [lab]
            type = s3
            provider = Minio
            access_key_id = labkey
            secret_access_key = lab-secret
            endpoint = http://127.0.0.1:9001

            [vault]
            type = crypt
            remote = lab:secure/docs
            password = {Host.Run("rclone", "obscure", "crypt pass").Trim()}

            [box]
            type = sftp
            host = sftp.example.com
            user = deploy
            pass = {Host.Run("rclone", "obscure", "sftp pass").Trim()}

            [drive]
            type = drive
            """);
        Write(".duck/bookmarks/photos.duck", Bookmark(
            ("Protocol", "s3"), ("Nickname", "Photos"), ("Hostname", "s3.amazonaws.com"),
            ("Username", "AKIADUCK"), ("Path", "/photo-bucket/2024/"), ("Region", "eu-central-1")));
        Write(".config/filezilla/sitemanager.xml", $"""
            <FileZilla3><Servers><Server><Host>files.example.com</Host><Protocol>1</Protocol><Logontype>1</Logontype>
              <User>zed</User><Pass encoding="base64">{Convert.ToBase64String("zilla pass"u8.ToArray())}</Pass><Name>Zilla</Name></Server></Servers></FileZilla3>
            """);
        var importer = services.GetRequiredService<ConnectionImportInteractor>();

        var scans = await importer.ScanDefaultLocationsAsync(None);

        Assert.Equal([ImportSourceKind.AwsCli, ImportSourceKind.Rclone, ImportSourceKind.Cyberduck, ImportSourceKind.FileZilla], scans.Select(s => s.Source));
        var aws = scans[0];
        Assert.Equal([Strings.AwsDefaultProfileName, "AWS dev"], aws.Candidates.Select(c => c.Name));
        Assert.Equal(("eu-west-1", null), (aws.Candidates[0].Region, aws.Candidates[0].ServiceUrl));
        Assert.Equal((StorageProvider.S3Compatible, "http://127.0.0.1:9000", (bool?)true),
            (aws.Candidates[1].Provider, aws.Candidates[1].ServiceUrl, aws.Candidates[1].ForcePathStyle));
        Assert.Equal([string.Format(Strings.AwsSsoProfile, "sso")], aws.Warnings);
        var rclone = scans[1];
        Assert.Equal(["lab", "vault", "box"], rclone.Candidates.Select(c => c.Name));
        Assert.Equal((StorageProvider.MinIO, "secure", "docs", "crypt pass"),
            (rclone.Candidates[1].Provider, rclone.Candidates[1].BucketName, rclone.Candidates[1].RootPrefix, rclone.Candidates[1].Encryption!.Password));
        Assert.Equal(ImportCredentials.PasswordMissing, rclone.Candidates[2].Credentials);
        Assert.Contains(string.Format(Strings.RcloneSkipped_One, 1), rclone.Warnings);
        var duck = Assert.Single(scans[2].Candidates);
        Assert.Equal(("Photos", StorageProvider.AmazonS3, "photo-bucket", "2024", ImportCredentials.SecretMissing),
            (duck.Name, duck.Provider, duck.BucketName, duck.RootPrefix, duck.Credentials));

        var zilla = Assert.Single(scans[3].Candidates);
        Assert.Equal(("Zilla", StorageProvider.Sftp, ImportCredentials.Password), (zilla.Name, zilla.Provider, zilla.Credentials));

        var result = await importer.ImportAsync(scans.SelectMany(s => s.Candidates), None);

        Assert.Empty(result.Failures);
        var interactor = services.GetRequiredService<BucketConnectionsInteractor>();
        var saved = (await interactor.GetAllAsync(None)).ToDictionary(c => c.Name);
        Assert.Equal(7, saved.Count);
        var store = services.GetRequiredService<ISecretStore>();
        Assert.Equal("dev-secret", await store.GetAsync($"bucket-connection:{saved["AWS dev"].Id}", None));
        Assert.Equal("crypt pass", await store.GetAsync($"bucket-connection:{saved["vault"].Id}:crypt-password", None));
        Assert.Equal("lab-secret", await store.GetAsync($"bucket-connection:{saved["vault"].Id}", None));
        Assert.Equal(("sftp.example.com", "deploy"), (saved["box"].Host, saved["box"].UserName));
        Assert.Null(await store.GetAsync($"bucket-connection:{saved["box"].Id}", None));
        Assert.Equal("zilla pass", await store.GetAsync($"bucket-connection:{saved["Zilla"].Id}", None));

        // Scanned again, everything is marked as already added.
        var again = await importer.ScanDefaultLocationsAsync(None);
        Assert.All(again.SelectMany(s => s.Candidates), candidate => Assert.True(candidate.AlreadyAdded));
    }

    [Fact]
    public async Task A_picked_file_is_read_by_the_tool_it_belongs_to()
    {
        using var services = Host.Start();
        var importer = services.GetRequiredService<ConnectionImportInteractor>();
        Write("picked/server.duck", Bookmark(
            ("Protocol", "sftp"), ("Nickname", "Build box"), ("Hostname", "build.example.com"), ("Port", "2222"),
            ("Username", "ci"), ("Path", "/var/builds"), ("Private Key File", "/home/ci/.ssh/id_ed25519")));
        Write("picked/encrypted.conf", "# Encrypted rclone configuration File\n\nRCLONE_ENCRYPT_V0:\nabc\n");
        Write("picked/notes.txt", "nothing to import here");
        Write("picked/sitemanager.xml", $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <FileZilla3 version="3.63.0" platform="*nix"><Servers>
              <Folder expanded="1">Work
                <Server><Host>files.example.com</Host><Port>2121</Port><Protocol>0</Protocol><Logontype>1</Logontype>
                  <User>alice</User><Pass encoding="base64">{Convert.ToBase64String("s3cret pass"u8.ToArray())}</Pass>
                  <PasvMode>MODE_ACTIVE</PasvMode><RemoteDir>1 0 3 srv 8 my files</RemoteDir><Name>Work FTP</Name></Server>
              </Folder>
              <Server><Host>vault.example.com</Host><Protocol>1</Protocol><Logontype>1</Logontype><User>bob</User>
                <Pass encoding="crypt">AAAA</Pass><Name>Vault</Name></Server>
              <Server><Host>web.example.com</Host><Protocol>5</Protocol><Name>Web</Name></Server>
            </Servers></FileZilla3>
            """);

        var duck = Assert.Single((await importer.ScanFileAsync(Path.Combine(Host.Home, "picked/server.duck"), None)).Candidates);
        var encrypted = await importer.ScanFileAsync(Path.Combine(Host.Home, "picked/encrypted.conf"), None);

        Assert.Equal((StorageProvider.Sftp, "build.example.com", (int?)2222, "/var/builds", (SftpAuthMode?)SftpAuthMode.PrivateKey, ImportCredentials.NoPassword),
            (duck.Provider, duck.Server!.Host, duck.Server.Port, duck.Server.RootPath, duck.Server.SftpAuthMode, duck.Credentials));
        Assert.Equal((ImportSourceKind.Rclone, Strings.RcloneEncrypted), (encrypted.Source, Assert.Single(encrypted.Warnings)));
        var zilla = await importer.ScanFileAsync(Path.Combine(Host.Home, "picked/sitemanager.xml"), None);
        Assert.Equal(ImportSourceKind.FileZilla, zilla.Source);
        Assert.Equal([Strings.FileZillaTlsIfAvailable, Strings.FileZillaSkipped], zilla.Warnings);
        var ftp = zilla.Candidates[0];
        var sftp = zilla.Candidates[1];
        Assert.Equal(2, zilla.Candidates.Count);
        Assert.Equal(("Work FTP", StorageProvider.Ftp, "files.example.com", (int?)2121, "/srv/my files", (FtpEncryption?)FtpEncryption.Explicit, (bool?)false, "s3cret pass"),
            (ftp.Name, ftp.Provider, ftp.Server!.Host, ftp.Server.Port, ftp.Server.RootPath, ftp.Server.Encryption, ftp.Server.PassiveMode, ftp.SecretAccessKey));
        Assert.Equal((StorageProvider.Sftp, "bob", ImportCredentials.PasswordMissing, Strings.FileZillaMasterPassword),
            (sftp.Provider, sftp.Server!.UserName, sftp.Credentials, sftp.Note));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => importer.ScanFileAsync(Path.Combine(Host.Home, "picked/notes.txt"), None));
        Assert.Equal(Strings.NotAnImportFile, refused.Message);
    }
}
